/*
 * Key-binding model that parses and rebuilds console text of the form bind "key" "command", and
 * compares binds so that blank fields act as wildcards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Text.RegularExpressions;

namespace Selveza.Model
{
    public class Bind : ObservableObject
    {
        private string _Key;
        private string _Cmd;
        private string _Name;
        private string _Auto;
        private bool _Separator;

        [JsonProperty("key")]
        public string Key { get => _Key; set => SetProperty(ref _Key, value); }

        [JsonProperty("cmd")]
        public string Cmd { get => _Cmd; set => SetProperty(ref _Cmd, value); }

        [JsonProperty("name")]
        public string Name { get => _Name; set => SetProperty(ref _Name, value); }

        [JsonProperty("auto")]
        public string Auto { get => _Auto; set => SetProperty(ref _Auto, value); }

        [JsonProperty("separator")]
        public bool Separator { get => _Separator; set => SetProperty(ref _Separator, value); }

        public Bind()
        {
        }

        /// <summary>
        /// Key and Cmd stay null when the text does not match.
        /// </summary>
        public Bind(string text)
        {
            if (TryParse(text, out var match))
            {
                Key = match.Groups[1].Value;
                Cmd = match.Groups[2].Value;
            }
        }

        /// <summary>
        /// The pattern is unanchored, so it matches anywhere in the text. The lazy first group
        /// stops at the first quote-space-quote, and the greedy second group runs to the last
        /// quote, for example bind "f1" "say "hi"" gives Key f1 and Cmd say "hi".
        /// </summary>
        public static bool TryParse(string text, out Match match)
        {
            match = Regex.Match(text, @"bind\s+""(.+?)""\s+""(.+)""");
            return match.Success;
        }

        /// <summary>
        /// Only the argument's non-blank fields are compared, ignoring case, so the test is
        /// one-sided. If y has Key "F1" and no Cmd, any x keyed f1 gives x.Equals(y) true, while
        /// y.Equals(x) is false once x has a Cmd.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Bind bind)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(bind.Key) && !bind.Key.Equals(Key, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(bind.Cmd) && !bind.Cmd.Equals(Cmd, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return "bind \"" + Key + "\" \"" + Cmd + "\"";
        }
    }
}
