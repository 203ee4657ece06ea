using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace TapToPairNotice.Helper
{
    /// <summary>
    /// {util:Language Key=...} in the views: the text of the key in the current language, bound to
    /// LanguageManager so it follows a change of language.
    /// </summary>
    public class LanguageExtension : MarkupExtension
    {
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding("[" + Key + "]") { Source = LanguageManager.Instance, Mode = BindingMode.OneWay };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
