/*
 * Builds the IPropertyInfo accessors that code-built bindings use for import-review rows and
 * master-panel register rows. Each one is a ClrPropertyInfo that pairs a property name with a
 * typed getter and, for the editable properties, a setter. Each factory call returns a new info
 * object.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Fieldbench.App.ViewModels;

namespace CompiledAvaloniaXaml {
    /// <summary>The property infos that the code-built row templates bind through.</summary>
    public static class XamlIlHelpers {
        /// <summary>
        /// The getter casts the bound object to T, and the setter casts both the object and the
        /// value. When no setter is passed, the info gets a null setter and is read-only. The
        /// declared property type is TValue.
        /// </summary>
        private static IPropertyInfo Get<T, TValue>(string name, System.Func<T, TValue> get, System.Action<T, TValue>? set = null) =>
            new ClrPropertyInfo(name, o => get((T)o), set == null ? null : (o, v) => set((T)o, (TValue)v!), typeof(TValue));

        // ImportReviewWindow rows.
        public static IPropertyInfo ImportPointNeedsReview() => Get<ImportPointRowViewModel, bool>("NeedsReview", r => r.NeedsReview);
        /// <summary>
        /// Include, AddressText and Name are the only import-row properties given a setter, so only
        /// they can be written back by two-way bindings; the rest are read-only.
        /// </summary>
        public static IPropertyInfo ImportPointInclude() => Get<ImportPointRowViewModel, bool>("Include", r => r.Include, (r, v) => r.Include = v);
        public static IPropertyInfo ImportPointAddressText() => Get<ImportPointRowViewModel, string>("AddressText", r => r.AddressText, (r, v) => r.AddressText = v);
        public static IPropertyInfo ImportPointAddressInvalid() => Get<ImportPointRowViewModel, bool>("AddressInvalid", r => r.AddressInvalid);
        public static IPropertyInfo ImportPointName() => Get<ImportPointRowViewModel, string>("Name", r => r.Name, (r, v) => r.Name = v);
        public static IPropertyInfo ImportPointType() => Get<ImportPointRowViewModel, string>("Type", r => r.Type);
        public static IPropertyInfo ImportPointOrder() => Get<ImportPointRowViewModel, string>("Order", r => r.Order);
        public static IPropertyInfo ImportPointScaleText() => Get<ImportPointRowViewModel, string>("ScaleText", r => r.ScaleText);
        public static IPropertyInfo ImportPointUnit() => Get<ImportPointRowViewModel, string>("Unit", r => r.Unit);
        public static IPropertyInfo ImportPointAccess() => Get<ImportPointRowViewModel, string>("Access", r => r.Access);
        public static IPropertyInfo ImportPointStatusText() => Get<ImportPointRowViewModel, string>("StatusText", r => r.StatusText);
        public static IPropertyInfo ImportPointIsReady() => Get<ImportPointRowViewModel, bool>("IsReady", r => r.IsReady);

        // MasterPanelView register rows.
        public static IPropertyInfo RegisterRowAddressText() => Get<RegisterRowViewModel, string>("AddressText", r => r.AddressText);
        public static IPropertyInfo RegisterRowTag() => Get<RegisterRowViewModel, string>("Tag", r => r.Tag);
        public static IPropertyInfo RegisterRowTypeText() => Get<RegisterRowViewModel, string>("TypeText", r => r.TypeText);
        /// <summary>
        /// The command is exposed as ICommand, so a button can bind it without knowing the view
        /// model's command type.
        /// </summary>
        public static IPropertyInfo RegisterRowBeginEditCommand() => Get<RegisterRowViewModel, ICommand>("BeginEditCommand", r => r.BeginEditCommand);
        public static IPropertyInfo RegisterRowIsEditing() => Get<RegisterRowViewModel, bool>("IsEditing", r => r.IsEditing);
        public static IPropertyInfo RegisterRowErrorText() => Get<RegisterRowViewModel, string?>("ErrorText", r => r.ErrorText);
        public static IPropertyInfo RegisterRowValueText() => Get<RegisterRowViewModel, string>("ValueText", r => r.ValueText);
        public static IPropertyInfo RegisterRowIsWritable() => Get<RegisterRowViewModel, bool>("IsWritable", r => r.IsWritable);
        public static IPropertyInfo RegisterRowUnit() => Get<RegisterRowViewModel, string>("Unit", r => r.Unit);
        /// <summary>
        /// EditText is the only register-row property with a setter, the one the edit box writes
        /// into.
        /// </summary>
        public static IPropertyInfo RegisterRowEditText() => Get<RegisterRowViewModel, string>("EditText", r => r.EditText, (r, v) => r.EditText = v);
        /// <summary>
        /// Exposed as IReadOnlyList&lt;double&gt;, the same type as Sparkline.Values.
        /// </summary>
        public static IPropertyInfo RegisterRowTrend() => Get<RegisterRowViewModel, IReadOnlyList<double>>("Trend", r => r.Trend);
        public static IPropertyInfo RegisterRowRawText() => Get<RegisterRowViewModel, string>("RawText", r => r.RawText);
        public static IPropertyInfo RegisterRowAccessText() => Get<RegisterRowViewModel, string>("AccessText", r => r.AccessText);

        /// <summary>The property the editable style's setter targets.</summary>
        public static AvaloniaProperty EditableForegroundProperty() => TextBlock.ForegroundProperty;
    }
}
