// Stand-in for the Add-in Express command-bar components (legacy context menu and explorer bar): they hold what the add-in sets; the host clicks buttons.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public enum ADXMsoButtonStyle { adxMsoButtonIconAndCaption = 3 }

    public delegate void ADXClick_EventHandler(object sender);

    public abstract class ADXCommandBarControl : Component
    {
        protected ADXCommandBarControl() { }
        protected ADXCommandBarControl(IContainer container) { container?.Add(this); }

        public string Caption { get; set; }
        public string ControlTag { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class ADXCommandBarButton : ADXCommandBarControl
    {
        public ADXCommandBarButton() { }
        public ADXCommandBarButton(IContainer container) : base(container) { }

        public string DescriptionText { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXMsoButtonStyle Style { get; set; }
        public event ADXClick_EventHandler Click;

        /// <summary>The user clicks the button; a disabled one takes no click: false.</summary>
        public bool PerformClick()
        {
            if (!Enabled)
                return false;
            Click?.Invoke(this);
            return true;
        }
    }

    public class ADXCommandBarPopup : ADXCommandBarControl
    {
        public ADXCommandBarPopup(IContainer container) : base(container) { }
        public Collection<ADXCommandBarControl> Controls { get; } = new Collection<ADXCommandBarControl>();
    }

    public abstract class ADXCommandBar : Component
    {
        protected ADXCommandBar(IContainer container) { container?.Add(this); }

        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public bool Enabled { get; set; } = true;
        public Collection<ADXCommandBarControl> Controls { get; } = new Collection<ADXCommandBarControl>();
    }

    public class ADXContextMenu : ADXCommandBar
    {
        public ADXContextMenu(IContainer container) : base(container) { }

        public ADXOfficeHostApp SupportedApp { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        /// <summary>True until the add-in turns it off (it does on Outlook 2010 and later, where the ribbon context menu serves instead).</summary>
        public bool UseForRibbon { get; set; } = true;
    }

    public class ADXOlExplorerCommandBar : ADXCommandBar
    {
        public ADXOlExplorerCommandBar(IContainer container) : base(container) { }
    }
}
