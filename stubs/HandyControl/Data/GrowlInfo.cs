// Stand-in for the HandyControl library: only the members this project calls.
namespace HandyControl.Data
{
    public class GrowlInfo
    {
        public string Token { get; set; }

        public string Message { get; set; }

        /// <summary>A custom message stays until it is clicked.</summary>
        public bool IsCustom { get; set; }
    }
}
