using System;
using System.Reflection;
using System.Windows.Forms;

namespace CalroVan.Tests
{
    /// <summary>What a person does on a Windows Forms control: type into a field, press a button.</summary>
    static class Ui
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object control, string field) => (T)control.GetType().GetField(field, Any).GetValue(control);

        public static void Type(object control, string field, string text) => Get<Control>(control, field).Text = text;

        public static void Press(object control, string handler) =>
            control.GetType().GetMethod(handler, Any).Invoke(control, new object[] { control, EventArgs.Empty });
    }
}
