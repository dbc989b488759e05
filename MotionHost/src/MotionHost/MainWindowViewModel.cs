/*
 * Supplies the main window's motion base and title, both set once in the constructor; their
 * private setters raise change notification only when the new value differs.
 */
using System;
using Prism.Navigation.Regions;
using Prism.Ioc;
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

namespace MotionHost
{
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly IRegionManager _regionManager;
        private readonly IContainerProvider _container;

        public MotionBase? MotionBase
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged();
            }
        }

        public string Title
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged();
            }
        }

        public MainWindowViewModel(MotionBase motionBase, IRegionManager regionManager, IContainerProvider container, Version version)
        {
            _regionManager = regionManager;
            _container = container;

            MotionBase = motionBase;
            Title = $"Motion Host v{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
