using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DalvaNia.Tests
{
    /// <summary>
    /// Answers the modal dialogs a form opens during a test, as a user would: a file dialog gets
    /// the given path (or is cancelled when there is none), a message box gets its first button.
    /// Their captions are kept.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        public readonly Queue<string> Paths = new Queue<string>();
        private readonly Timer timer = new Timer { Interval = 200 };
        private readonly HashSet<Form> known;

        public Dialogs(params Form[] known)
        {
            this.known = new HashSet<Form>(known);
            timer.Tick += (sender, e) => Answer();
            timer.Start();
        }

        private void Answer()
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !known.Contains(f)).ToList())
            {
                Seen.Add(dialog.Text);
                List<Control> controls = All(dialog).ToList();
                var fileName = controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (fileName != null && controls.OfType<Button>().Any(b => b.Text == "Cancel"))
                {
                    if (Paths.Count > 0)
                    {
                        fileName.Text = Paths.Dequeue();
                        controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                    }
                    else
                    {
                        controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                    }
                }
                else
                {
                    controls.OfType<Button>().First().PerformClick();
                }
            }
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child))
                    yield return grandchild;
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
