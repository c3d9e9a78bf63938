// Stand-in for AvalonDock (Xceed.Wpf.AvalonDock, docking layout): the package registry does not serve it here.
// Written from this project's callers only.
namespace Xceed.Wpf.AvalonDock.Layout
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A pane's model: its title, its content and whether it is selected or active.
    /// </summary>
    public class LayoutContent : INotifyPropertyChanged
    {
        private string title;
        private object content;
        private bool isSelected;
        private bool isActive;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get => this.title;
            set => this.Set(ref this.title, value);
        }

        public object Content
        {
            get => this.content;
            set => this.Set(ref this.content, value);
        }

        public bool IsSelected
        {
            get => this.isSelected;
            set => this.Set(ref this.isSelected, value);
        }

        /// <summary>
        /// Gets or sets whether the pane is active; an active pane is also selected.
        /// </summary>
        public bool IsActive
        {
            get => this.isActive;
            set
            {
                this.Set(ref this.isActive, value);
                if (value)
                {
                    this.IsSelected = true;
                }
            }
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A side pane that can be hidden.
    /// </summary>
    public class LayoutAnchorable : LayoutContent
    {
        private bool isAutoHidden;

        public bool IsAutoHidden
        {
            get => this.isAutoHidden;
            set => this.Set(ref this.isAutoHidden, value);
        }

        public void ToggleAutoHide() => this.IsAutoHidden = !this.IsAutoHidden;
    }
}
