// Stand-in for the Microsoft.WindowsAPICodePack dialogs package, which the package registry here
// does not serve. It holds only the members that MainWindow calls, and hands each dialog on to the
// framework's own: Microsoft.Win32.SaveFileDialog and System.Windows.Forms.FolderBrowserDialog.
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public string DisplayName { get; }

        /// <summary>
        /// Extensions separated by ',' or ';', each with or without "*." in front.
        /// </summary>
        public string ExtensionList { get; }

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        /// <summary>
        /// The filter in the "name|*.a;*.b" form of the framework's dialogs.
        /// </summary>
        internal string ToFilterString()
        {
            var patterns = ExtensionList.Split(',', ';')
                .Select(x => x.Trim().TrimStart('*', '.'))
                .Select(x => "*." + x);
            return DisplayName + "|" + string.Join(";", patterns);
        }
    }

    public class CommonSaveFileDialog
    {
        public bool AlwaysAppendDefaultExtension { get; set; }
        public string DefaultExtension { get; set; } = "";
        public string DefaultFileName { get; set; } = "";
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        public string FileName { get; private set; } = "";

        public CommonFileDialogResult ShowDialog()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = AlwaysAppendDefaultExtension,
                DefaultExt = DefaultExtension,
                FileName = DefaultFileName,
                Filter = string.Join("|", Filters.Select(x => x.ToFilterString()))
            };

            if (dlg.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;

            FileName = dlg.FileName;
            return CommonFileDialogResult.Ok;
        }
    }

    /// <summary>
    /// Only the folder picker is used (IsFolderPicker true); otherwise it picks a file.
    /// </summary>
    public class CommonOpenFileDialog
    {
        public string InitialDirectory { get; set; } = "";
        public bool IsFolderPicker { get; set; }
        public string FileName { get; private set; } = "";

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = InitialDirectory })
                {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return CommonFileDialogResult.Cancel;

                    FileName = dlg.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }

            var fileDlg = new Microsoft.Win32.OpenFileDialog { InitialDirectory = InitialDirectory };
            if (fileDlg.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;

            FileName = fileDlg.FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
