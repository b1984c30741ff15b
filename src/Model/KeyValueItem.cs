/*
 * Observable pair of a string Key and an int Value with value-based equality.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selveza.Model
{
    public class KeyValueItem : ObservableObject
    {
        private string _Key;
        private int _Value;
        /// <summary>
        /// 前缀
        /// </summary>
        public string Key { get => _Key; set => SetProperty(ref _Key, value); }

        /// <summary>
        /// 默认值
        /// </summary>
        public int Value { get => _Value; set => SetProperty(ref _Value, value); }

        public KeyValueItem(string key, int value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// 两个对象比较
        /// </summary>
        /// <param name="obj">进行比较的Object对象</param>
        /// <returns>true或false</returns>
        public override bool Equals(object obj)
        {
            if (obj is not KeyValueItem keyValueItem)
                return false;
            // String inequality is ordinal and case-sensitive, so "A" and "a" differ, and a null
            // Key matches only another null Key.
            if (keyValueItem.Key != Key)
                return false;
            if (keyValueItem.Value != Value)
                return false;
            return true;
        }
    }
}
