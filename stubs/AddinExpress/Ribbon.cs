// Stand-in for the Add-in Express ribbon components: they hold what the add-in sets; the host clicks buttons and opens dynamic menus.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2, msrOutlookExplorer = 4 }

    public enum ADXRibbonXBoxStyle { Horizontal, Vertical }

    public enum ADXRibbonXControlSize { Regular, Large }

    /// <summary>The ribbon control that was acted on, as the host passes it to a handler.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public class RibbonControlContext : IRibbonControl
    {
        public RibbonControlContext(string id, object context) { Id = id; Context = context; }
        public string Id { get; }
        public object Context { get; }
    }

    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonCreateMenu_EventHandler(object sender, ADXRibbonCreateMenuEventArgs e);

    public abstract class ADXRibbonComponent : Component
    {
        protected ADXRibbonComponent() { }
        protected ADXRibbonComponent(IContainer container) { container?.Add(this); }

        public string Id { get; set; }
        public string IdMso { get; set; }
        public string Caption { get; set; }
        public string InsertBeforeIdMso { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public Color ImageTransparentColor { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Collection<ADXRibbonComponent> Controls { get; } = new Collection<ADXRibbonComponent>();
    }

    public class ADXRibbonTab : ADXRibbonComponent { public ADXRibbonTab(IContainer container) : base(container) { } }

    public class ADXRibbonGroup : ADXRibbonComponent { public ADXRibbonGroup(IContainer container) : base(container) { } }

    public class ADXRibbonMenuSeparator : ADXRibbonComponent { public ADXRibbonMenuSeparator(IContainer container) : base(container) { } }

    public class ADXRibbonBox : ADXRibbonComponent
    {
        public ADXRibbonBox(IContainer container) : base(container) { }
        public ADXRibbonXBoxStyle BoxStyle { get; set; }
    }

    public class ADXRibbonContextMenu : ADXRibbonComponent
    {
        public ADXRibbonContextMenu(IContainer container) : base(container) { }
        public List<string> ContextMenuNames { get; } = new List<string>();
    }

    public class ADXRibbonButton : ADXRibbonComponent
    {
        public ADXRibbonButton() { }
        public ADXRibbonButton(IContainer container) : base(container) { }

        public ADXRibbonXControlSize Size { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>The user clicks the button in a window whose ribbon context is <paramref name="context"/> (an Explorer, Inspector or Selection). A disabled or hidden button takes no click: false.</summary>
        public bool PerformClick(object context, bool pressed = false)
        {
            if (!Enabled || !Visible)
                return false;
            OnClick?.Invoke(this, new RibbonControlContext(Id, context), pressed);
            return true;
        }
    }

    public class ADXRibbonMenu : ADXRibbonComponent
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }

        public bool Dynamic { get; set; }
        public event ADXRibbonCreateMenu_EventHandler OnCreate;

        /// <summary>The user opens the menu: a dynamic menu is rebuilt by its OnCreate handler; the menu's Controls then hold what it shows.</summary>
        public void PerformCreate()
        {
            if (Dynamic)
                OnCreate?.Invoke(this, new ADXRibbonCreateMenuEventArgs(Controls));
        }
    }

    public class ADXRibbonCreateMenuEventArgs : EventArgs
    {
        private readonly Collection<ADXRibbonComponent> _controls;
        public ADXRibbonCreateMenuEventArgs(Collection<ADXRibbonComponent> controls) { _controls = controls; }

        public void Clear() => _controls.Clear();
        public bool Contains(string id) => _controls.Any(c => c.Id == id);
        public void AddControl(ADXRibbonComponent control) => _controls.Add(control);
    }
}
