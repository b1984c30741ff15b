/*
 * Specialises the shared server list to Server entries; the ConfigViewModel from the IoC container
 * feeds both the base constructor and Period.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Insurgency;

namespace Selveza.ViewModel.Insurgency
{
    /// <summary>
    /// The server list of app 222880.
    /// </summary>
    public class ServersViewModel : BaseServersViewModel<Server>
    {
        private static ConfigViewModel Config => Ioc.Default.GetService<ConfigViewModel>();

        protected override int Period => Config.Refresh;

        public ServersViewModel() : base(Config)
        {
        }
    }
}
