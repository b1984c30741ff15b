/*
 * Base class for settings view models that store their properties in a registry key chosen by the
 * subclass. A property setter passes its backing field to the generic SetValue, which writes the
 * value to the registry under the caller's property name and then raises change notification.
 * GetValue reads a stored value back and converts it to the requested type. ShowInfo lets a
 * subclass turn off the toast shown after each write.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Selveza.ViewModel
{
    public abstract class BaseConfigViewModel : ObservableObject
    {
        protected abstract ulong AppId { get; }

        protected abstract RegistryKey Key { get; set; }
        public abstract void Init();

        protected bool ShowInfo = true;

        protected bool SetValue<T>(ref T field, T newValue = default, [CallerMemberName] string propertyName = null)
        {
            // A null field always counts as changed, so it goes through the write even when
            // newValue is also null.
            if (field == null || !field.Equals(newValue))
            {
                SetValue(propertyName, newValue);
                return SetProperty(ref field, newValue, propertyName);
            }
            return false;
        }
        public T GetValue<T>(string field, T newValue)
        {
            try
            {
                // Reads and writes both lower-case the name, so "Proxy" and "proxy" share one
                // registry value. A missing value yields newValue, and so does a failed conversion
                // through the catch.
                return (T)Convert.ChangeType(Key.GetValue(field.ToLower(), newValue), typeof(T));
            }
            catch (Exception)
            {
                return newValue;
            }
        }
        /// <summary>
        /// Compares against the stored value first, so the registry is written and the "saved"
        /// toast shown only when the value differs or none is stored yet.
        /// </summary>
        public void SetValue<T>(string field, T newValue)
        {
            var value = GetValue<T>(field, default);
            if (value == null || !value.Equals(newValue) || Key.GetValue(field.ToLower()) is null)
            {
                Key.SetValue(field.ToLower(), newValue);
                if (ShowInfo)
                {
                    MainViewModel.Info("设置已保存");
                }
            }
        }
    }
}
