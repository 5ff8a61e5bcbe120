/*
 * Makes the (list, preset) parameter of SettingsViewModel.DeletePreset from a MultiBinding of the
 * preset list and one of its presets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using static CutwiseAgentCommon.Models.MetaDataPresets;

namespace MisaZa.Views.SettingsView
{
    public class PresetPairConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return (values[0] as ICollection<Preset>, values[1] as Preset);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
