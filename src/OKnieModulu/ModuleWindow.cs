using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu
{
    // Builds a module page's controls and reads or sets them by name: module, kind and index in hex, e.g. MOD16DIif0.
    // cbDI is a lamp (input), cbDO a check box (output), if a check box (input filter), val a label (value), ao a number (analog output).
    public static class ModuleWindow
    {
        // A table in box: a row per index, with one control of each kind.
        public static void Create(Control box, string table, string module, int count, params string[] kinds)
        {
            // Below the tables already there, so that the box grows around them.
            Control last = box.Controls.Count == 0 ? null : box.Controls[box.Controls.Count - 1];
            TableLayoutPanel t = new TableLayoutPanel { Name = table, AutoSize = true, ColumnCount = kinds.Length + 1, Location = new Point(box.DisplayRectangle.X, last?.Bottom ?? box.DisplayRectangle.Y) };
            for (int i = 0; i < count; i++)
            {
                t.Controls.Add(new Label { Text = (i + 1).ToString(), AutoSize = true });
                foreach (string kind in kinds)
                {
                    Control c = kind == "cbDI" ? new LED.LED() : kind == "ao" ? new NumericUpDown { Maximum = 10000 } : kind.EndsWith("cnt") || kind == "val" ? new Label { AutoSize = true } : (Control)new CheckBox { AutoSize = true };
                    c.Name = module + kind + string.Format("{0:X}", i);
                    t.Controls.Add(c);
                }
            }
            t.Size = t.PreferredSize;
            box.Controls.Add(t);
        }

        static IEnumerable<Control> Find(Control box, string prefix)
        {
            for (int i = 0; ; i++)
            {
                Control[] found = box.Controls.Find(prefix + string.Format("{0:X}", i), true);
                if (found.Length == 0) yield break;
                yield return found[0];
            }
        }

        public static void SetBits(Control box, string prefix, int value)
        {
            Set(box, prefix, Enumerable.Range(0, 16).Select(i => (value >> i & 1) != 0));
        }

        // On the window's thread; not while the page is off the window.
        public static void Set(Control box, string prefix, IEnumerable values)
        {
            box.FindForm()?.Invoke((Action)(() =>
            {
                foreach (var c in Find(box, prefix).Zip(values.Cast<object>(), (control, value) => new { control, value }))
                {
                    if (c.control is LED.LED led) led.Active = (bool)c.value;
                    else if (c.control is CheckBox check) check.Checked = (bool)c.value;
                    else if (c.control is NumericUpDown number) number.Value = Math.Min(Convert.ToDecimal(c.value), number.Maximum);
                    else c.control.Text = c.value.ToString();
                }
            }));
        }

        public static ushort GetBits(Control box, string prefix)
        {
            return (ushort)Find(box, prefix).Select((c, i) => (c as CheckBox).Checked ? 1 << i : 0).Sum();
        }

        public static ushort[] GetValues(Control box, string prefix)
        {
            return Find(box, prefix).Select(c => (ushort)(c as NumericUpDown).Value).ToArray();
        }

        // fields: name, value, name, value, ...
        public static void WriteElement(XmlWriter writer, string module, params object[] fields)
        {
            writer.WriteStartElement(module);
            for (int i = 0; i < fields.Length; i += 2)
            {
                writer.WriteElementString((string)fields[i], fields[i + 1] is ushort[] values ? string.Join(",", values) : fields[i + 1].ToString());
            }
            writer.WriteEndElement();
        }
    }
}
