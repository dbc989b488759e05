/*
 * Wraps a MotionBase for binding and adds an IsActive flag, which starts true; its setter returns
 * early when the value is unchanged and otherwise raises change notification.
 */
using MotionHost.Core;

namespace MotionHost.ViewModels
{
    public class DOFsViewModel : ViewModelBase
    {
        public MotionBase MotionBase { get; }

        private bool _isActive = true;

        public DOFsViewModel(MotionBase motionBase)
        {
            MotionBase = motionBase;
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value)
                    return;
                SetField(ref _isActive, value);
                OnPropertyChanged();
            }
        }
    }
}
