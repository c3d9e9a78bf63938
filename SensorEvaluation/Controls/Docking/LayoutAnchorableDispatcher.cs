/*
 * Takes delegates for an anchorable's auto-hide and activation, then brings that content into view
 * through the application's WPF dispatcher. Callers set the delegates and Content first.
 * ToggleToShow then reads the auto-hide state and queues the calls needed to show the content.
 */
namespace SensorEvaluation.ViewModels
{ 
   using System;
    using System.Windows;
    using Xceed.Wpf.AvalonDock.Layout;

    public delegate void VoidNullArgs();

    public class LayoutAnchorableDispatcher
    {
        private VoidNullArgs _toggleAutoHide;
        private Delegate     _isAutoHidden;
        private Delegate     _isSelected;
        private Delegate     _isActive;
        private Delegate     _setActive;        
        private LayoutContent _content;

        #region Properties

        public VoidNullArgs ToggleAutoHide
        {
            set
            {
                _toggleAutoHide = value;
            }
        }

        public Delegate IsAutoHidden
        {
            set
            {
                _isAutoHidden = value;
            }
        }

        public Delegate IsSelected
        {
            set
            {
                _isSelected = value;
            }
        }

        public Delegate IsActive
        {
            set
            {
                _isActive = value;
            }
        }

        public Delegate SetActive
        {
            set
            {
                _setActive = value;
            }
        }

        public LayoutContent Content
        {
            set
            {
                _content = value;
            }
        }

        #endregion

        public void ToggleToShow()
        {
            // Runs synchronously on the UI thread and blocks until the delegate returns; its
            // result must be a boxed bool or the cast throws. A missing delegate counts as not
            // auto-hidden.
            bool isAutoHidden = (_isAutoHidden != null) && (bool) Application.Current.Dispatcher.Invoke(_isAutoHidden);

            if ((_toggleAutoHide != null) && (_isAutoHidden != null) && isAutoHidden)
            {
                // Queued, not awaited. Both queued calls use the same default priority, so the
                // toggle runs before the activation below.
                Application.Current.Dispatcher.BeginInvoke(_toggleAutoHide);
            }

            // _content is passed as the only argument, so the delegate must accept one
            // LayoutContent parameter.
            if (_setActive != null)
                Application.Current.Dispatcher.BeginInvoke(_setActive, _content);
        }
    }
        
}
