/*
 * Shows the file and folder pickers modally over the main window and returns the chosen path, or
 * null when the user cancels.
 */
using Nucleus.Bridge.Contracts;
using System;
using System.Windows.Forms;

namespace Nucleus.Coop.Host.Services
{
    /// <summary>The WinForms pickers, owned by the main window and run on its thread.</summary>
    internal sealed class DialogsService : IDialogsService
    {
        private readonly HostForm form;

        public DialogsService(HostForm form)
        {
            this.form = form;
        }

        public string PickFile(string title, string filter)
        {
            // Invoke runs the dialog on the form's UI thread and blocks the calling thread until
            // it closes, so a worker thread can call this method. The dialog is disposed before
            // the path is returned.
            return (string)form.Invoke((Func<string>)(() =>
            {
                using (var dialog = new OpenFileDialog { Title = TitleOrDefault(title), Filter = filter ?? "" })
                {
                    return dialog.ShowDialog(form) == DialogResult.OK ? dialog.FileName : null;
                }
            }));
        }

        public string PickFolder(string title)
        {
            return (string)form.Invoke((Func<string>)(() =>
            {
                using (var dialog = new FolderBrowserDialog { Description = TitleOrDefault(title) })
                {
                    return dialog.ShowDialog(form) == DialogResult.OK ? dialog.SelectedPath : null;
                }
            }));
        }

        /// <summary>
        /// A null or empty title falls back to the window's own title, so no picker opens with a
        /// blank caption.
        /// </summary>
        private string TitleOrDefault(string title) => string.IsNullOrEmpty(title) ? form.WindowTitle : title;
    }
}
