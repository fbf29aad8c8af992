using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

        /// <summary>How many Dialogs a test has set up; while there is one, the guard for unexpected boxes stands back.</summary>
        private static int inUse;
        private readonly bool unexpected;
        private bool disposed;

        public Dialogs(params Form[] known) : this(false, known)
        {
        }

        private Dialogs(bool unexpected, Form[] known)
        {
            this.unexpected = unexpected;
            if (!unexpected)
                inUse++;
            this.known = new HashSet<Form>(known);
            timer.Tick += (sender, e) => Answer();
            timer.Start();
        }

        /// <summary>Answers the boxes that no test set up a Dialogs for, so that such a box fails the test instead of
        /// waiting for OK; Seen keeps each one's caption and text.</summary>
        public static Dialogs Unexpected()
        {
            return new Dialogs(true, new Form[0]);
        }

        private void Answer()
        {
            if (unexpected && inUse > 0)
                return;
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !known.Contains(f)).ToList())
            {
                // Mono's message box paints its text itself.
                Seen.Add(unexpected ? dialog.Text + ": " + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) : dialog.Text);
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
            if (!unexpected && !disposed)
                inUse--;
            disposed = true;
            timer.Dispose();
        }
    }
}
