/*
 * Csgo's server list, whose refresh period follows the Csgo settings' Refresh value, read anew at
 * each timer scheduling.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Csgo;

namespace Selveza.ViewModel.Csgo
{
    /// <summary>
    /// The server list of app 730.
    /// </summary>
    public class ServersViewModel : BaseServersViewModel<Server>
    {
        private static ConfigViewModel Config => Ioc.Default.GetService<ConfigViewModel>();

        /// <summary>
        /// The base constructor already reads this, when creating its timer; Config is static, so
        /// it works there.
        /// </summary>
        protected override int Period => Config.Refresh;

        /// <summary>
        /// The base watches this settings object and reschedules the timer when Refresh changes.
        /// </summary>
        public ServersViewModel() : base(Config)
        {
        }
    }
}
