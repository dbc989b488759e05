/*
 * Holds a file's short name and its full path as bindable properties; each setter raises a change
 * notification only when the new value differs.
 */
using MotionHost.Core;

namespace MotionHost.ViewModels;
    /// <summary>
    /// 文件列表元素
    /// </summary>
    public class FileListItem : ViewModelBase
    {
        private string _fileName = "";
        private string _fullName = "";

        public string FileName
        {
            get => _fileName;
            set
            {
                // Ordinal comparison means a change of letter case alone counts as a new value and
                // is announced.
                if (string.Equals(_fileName, value, StringComparison.Ordinal))
                {
                    return;
                }
                _fileName = value;
                OnPropertyChanged(nameof(FileName));
            }
        }

        public string FullName
        {
            get => _fullName;
            set
            {
                if (string.Equals(_fullName, value, StringComparison.Ordinal))
                {
                    return;
                }
                _fullName = value;
                OnPropertyChanged(nameof(FullName));
            }
        }
    }
