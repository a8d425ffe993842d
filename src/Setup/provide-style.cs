/*
 * Builds one WPF Style from several resource keys given as a single space-separated string. Each
 * key is looked up in order as a static resource and merged into a fresh style. Merge copies
 * setters, triggers and resources from every source, and folds in BasedOn chains first. Later keys
 * therefore add after earlier ones, and they win on shared resource keys.
 */
namespace 펽 {
    using System;
    using System.Windows;
    using System.Xaml;
    using System.Windows.Markup;

    [MarkupExtensionReturnType(typeof(Style))]
    public class MultiStyleExtension : MarkupExtension {
        public MultiStyleExtension(string inputResourceKeys) {
            if (inputResourceKeys == null) {
                throw new ArgumentNullException(a.n.펆());
            }
            // Repeated spaces are dropped, so "A  B" gives two keys. A string of only spaces gives
            // none and is rejected.
            resourceKeys = inputResourceKeys.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (resourceKeys.Length == 0) {
                throw new ArgumentException(a.n.퍥());
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            Style resultStyle = new Style();
            foreach (string resourceKey in this.resourceKeys)
            {
                // A key that is missing or names something other than a Style fails here, with the
                // key in the message.
                Style currentStyle = new StaticResourceExtension(resourceKey).ProvideValue(serviceProvider) as Style;
                if (currentStyle == null)
                {
                    throw new InvalidOperationException(a.n.퍲() + resourceKey + a.n.퍚());
                }
                StyleExtensions.Merge(resultStyle, currentStyle);
            }
            return resultStyle;
        }

        private string[] resourceKeys;
    }

    public static class StyleExtensions {
        /// <summary>
        /// Changes style1 in place. Its target type becomes style2's when style2's is the same or
        /// derived. The BasedOn chain is merged first, so its setters and triggers come before
        /// style2's own.
        /// </summary>
        public static void Merge(this Style style1, Style style2) {
            if (style1 == null) {
                throw new ArgumentNullException(a.n.펰());
            }

            if (style2 == null) {
                throw new ArgumentNullException(a.n.퍖());
            }

            if (style1.TargetType.IsAssignableFrom(style2.TargetType))
            {
                style1.TargetType = style2.TargetType;
            }

            if (style2.BasedOn != null)
            {
                Merge(style1, style2.BasedOn);
            }

            foreach (SetterBase setter in style2.Setters)
            {
                style1.Setters.Add(setter);
            }

            foreach (TriggerBase trigger in style2.Triggers)
            {
                style1.Triggers.Add(trigger);
            }

            foreach (object key in style2.Resources.Keys)
            {
                // Assigning through the indexer overwrites an existing key, so the later style's
                // resource wins.
                style1.Resources[key] = style2.Resources[key];
            }
        }
    }
}
