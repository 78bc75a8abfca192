/*
 * A XAML markup extension that builds a one-way MultiBinding, which formats its arguments with
 * either a fixed string or a bound format. A fixed string becomes the MultiBinding's StringFormat.
 * A bound format becomes the first child binding, and the shared BoundFormatConverter reads it as
 * values[0] and applies it to the remaining values. Arguments that are not bindings are wrapped as
 * bindings with the value as Source, so constants and bindings can be mixed.
 */
using System;
using System.Linq;

using System.Windows.Data;
using System.Windows;
using System.Windows.Markup;

namespace kid {
    public class FormatExtension : MarkupExtension {

        private readonly object format_;
        private readonly object[] extensionArgs_;

        private static IMultiValueConverter converter_ = new BoundFormatConverter();

        public FormatExtension(object format, object arg1) : this(format, new[] { arg1 }) { }
        public FormatExtension(object format, object arg1, object arg2) : this(format, new[] { arg1, arg2 }) { }
        public FormatExtension(object format, object arg1, object arg2, object arg3) : this(format, new[] { arg1, arg2, arg3 }) { }

        /// <summary>
        /// A format that is neither a string nor a binding leaves both fields null, and
        /// ProvideValue then yields the text "Format".
        /// </summary>
        public FormatExtension(object format, object[] args) {
            if (!(format is String || format is BindingBase)) {
                return;
            }
            this.format_ = format;
            this.extensionArgs_ = args;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            if (gl.c4 == null || format_ == null) {
                return "Format";
            }

            var multiBinding = new MultiBinding() {
                Mode = BindingMode.OneWay
            };

            if (this.format_ is BindingBase) {
                multiBinding.Bindings.Add((BindingBase)this.format_);
                multiBinding.Converter = converter_;
            } else {
                multiBinding.StringFormat = this.format_.ToString();
            }

            foreach (var binding in this.extensionArgs_) {
                var b = binding as BindingBase;
                if (!(binding is BindingBase)) {
                    b = new Binding() { Source = binding };
                }
                multiBinding.Bindings.Add(b);
            }



            return multiBinding.ProvideValue(serviceProvider);
        }

        public class BoundFormatConverter : IMultiValueConverter {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
                if (values.Length == 0) { throw new ArgumentException("values must have at least one element", "parameter"); }

                // A null format value becomes an empty string. Example: values {"{0}/{1}", 3, 5}
                // takes case 3 and returns "3/5". More than three arguments go through the array
                // overload after the format is skipped.
                var format = values[0]?.ToString() ?? "";
                try {
                    switch (values.Length) {
                        case 1:
                            return format;
                        case 2:
                            return string.Format(format, values[1]);
                        case 3:
                            return string.Format(format, values[1], values[2]);
                        case 4:
                            return string.Format(format, values[1], values[2], values[3]);
                        default:
                            return string.Format(format, values.Skip(1).ToArray());

                    }
                } catch (FormatException) {
                    // A format that does not fit its arguments, such as "{2}" with one value,
                    // returns the format prefixed with "[FormatError]" instead of throwing.
                    return "[FormatError]" + format;
                }
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
                throw new NotSupportedException();
            }
        }



    }
}
