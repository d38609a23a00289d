/*
 * Bindable entry for one mod in a list. Only IsEnabled raises PropertyChanged, and only when its
 * value actually changes. Later changes to the other properties are not seen by bound controls.
 */
using System.Collections.Generic;

namespace SampLauncher
{
    public class ModItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string IconPath { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public string FilePath { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> RequiredComponents { get; set; } = new List<string>(); // Список компонентов
    }
}
