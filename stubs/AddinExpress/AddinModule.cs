// Stand-in for the Add-in Express add-in module and Outlook event components: a plain host whose Raise* methods play Outlook's part.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaOutlook = 1 }

    /// <summary>The base of an add-in. A host creates the module, then calls RaiseAddinInitialize, RaiseAddinStartupComplete and RaiseAddinBeginShutdown.</summary>
    public class ADXAddinModule : Component
    {
        public ADXAddinModule() { CurrentInstance = this; }

        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }
        public int HostMajorVersion { get; private set; }
        public string AddinName { get; set; }
        public bool HandleShortcuts { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public Collection<ADXOlFolderPage> FolderPages { get; } = new Collection<ADXOlFolderPage>();

        public event EventHandler AddinInitialize;
        public event EventHandler AddinStartupComplete;
        public event EventHandler AddinBeginShutdown;

        public virtual IContainer GetContainer() => null;

        /// <summary>The host connects the add-in: sets HostApplication and HostMajorVersion (read from an Outlook's Version when 0 is given) and raises AddinInitialize.</summary>
        public void RaiseAddinInitialize(object hostApplication, int hostMajorVersion = 0)
        {
            HostApplication = hostApplication;
            if (hostMajorVersion == 0 && hostApplication is _Application app && Version.TryParse(app.Version, out var version))
                hostMajorVersion = version.Major;
            HostMajorVersion = hostMajorVersion;
            AddinInitialize?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseAddinStartupComplete() => AddinStartupComplete?.Invoke(this, EventArgs.Empty);

        public void RaiseAddinBeginShutdown() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty);

        private static string AddinKey(Type t) =>
            @"Software\Microsoft\Office\Outlook\Addins\" + ((Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)) as ProgIdAttribute)?.Value ?? t.FullName);

        /// <summary>Registers the add-in for Outlook for the current user: loaded at startup.</summary>
        public static void ADXRegister(Type t)
        {
            // Only the current user's Outlook add-in key is written here, whatever
            // RegisterForAllUsers says; registration in Add-in Express also registers the add-in's
            // COM class, which Outlook needs to load it.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(t)))
            {
                key.SetValue("FriendlyName", t.Name);
                key.SetValue("LoadBehavior", 3);
            }
        }

        public static void ADXUnregister(Type t) => Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t), false);
    }

    public class ADXOlFolderPage : Component
    {
        public ADXOlFolderPage(IContainer container) { container?.Add(this); }

        public System.Windows.Forms.Control PageControl { get; set; }
        public string PageTitle { get; set; }
        public string PageType { get; set; }
        public string FolderName { get; set; }
    }

    public delegate void ADXOlNewInspectorEventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlContextMenuDisplayEventHandler(object sender, object commandBar, object target);

    public enum ADXOlFormRegionIcon { Default = 1 }

    public class ADXOlFormRegionEventArgs : EventArgs
    {
        public ADXOlFormRegionEventArgs(string formRegionName) { FormRegionName = formRegionName; }
        public string FormRegionName { get; }
    }

    public class ADXOlGetFormRegionIconEventArgs : ADXOlFormRegionEventArgs
    {
        public ADXOlGetFormRegionIconEventArgs(string formRegionName, ADXOlFormRegionIcon icon) : base(formRegionName) { Icon = icon; }
        public ADXOlFormRegionIcon Icon { get; }
        public object IconObj { get; set; }
    }

    public class ADXOlGetFormRegionManifestEventArgs : ADXOlFormRegionEventArgs
    {
        public ADXOlGetFormRegionManifestEventArgs(string formRegionName) : base(formRegionName) { }
        public string Manifest { get; set; }
    }

    public class ADXOlGetFormRegionStorageEventArgs : ADXOlFormRegionEventArgs
    {
        public ADXOlGetFormRegionStorageEventArgs(string formRegionName) : base(formRegionName) { }
        public object Region { get; set; }
    }

    /// <summary>Outlook application events; the host raises them with the Raise* methods.</summary>
    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container?.Add(this); }

        public event ADXOlNewInspectorEventHandler NewInspector;
        public event ADXOlContextMenuDisplayEventHandler ItemContextMenuDisplay;
        public event EventHandler<ADXOlGetFormRegionStorageEventArgs> OnGetFormRegionStorage;
        public event EventHandler<ADXOlGetFormRegionManifestEventArgs> OnGetFormRegionManifest;
        public event EventHandler<ADXOlGetFormRegionIconEventArgs> OnGetFormRegionIcon;

        public void RaiseNewInspector(object inspector, string folderName) => NewInspector?.Invoke(this, inspector, folderName);
        public void RaiseItemContextMenuDisplay(object commandBar, object target) => ItemContextMenuDisplay?.Invoke(this, commandBar, target);

        public ADXOlGetFormRegionStorageEventArgs RaiseGetFormRegionStorage(string formRegionName)
        {
            var e = new ADXOlGetFormRegionStorageEventArgs(formRegionName);
            OnGetFormRegionStorage?.Invoke(this, e);
            return e;
        }

        public ADXOlGetFormRegionManifestEventArgs RaiseGetFormRegionManifest(string formRegionName)
        {
            var e = new ADXOlGetFormRegionManifestEventArgs(formRegionName);
            OnGetFormRegionManifest?.Invoke(this, e);
            return e;
        }

        public ADXOlGetFormRegionIconEventArgs RaiseGetFormRegionIcon(string formRegionName, ADXOlFormRegionIcon icon)
        {
            var e = new ADXOlGetFormRegionIconEventArgs(formRegionName, icon);
            OnGetFormRegionIcon?.Invoke(this, e);
            return e;
        }
    }

    /// <summary>Item events of one Outlook folder: ConnectTo a folder and its ItemAdd / ItemChange / ItemRemove reach the Process* methods.</summary>
    public abstract class ADXOutlookItemsEvents
    {
        private Items _items;

        protected ADXOutlookItemsEvents(ADXAddinModule module) { }

        public abstract void ProcessItemAdd(object item);
        public abstract void ProcessItemChange(object item);
        public abstract void ProcessItemRemove();

        /// <summary>Connects to a folder (a MAPIFolder) of the host's Outlook.</summary>
        public void ConnectTo(object folder, bool eventClassReleasesComObject)
        {
            RemoveConnection();
            _items = ((MAPIFolder)folder).Items;
            _items.ItemAdd += ProcessItemAdd;
            _items.ItemChange += ProcessItemChange;
            _items.ItemRemove += ProcessItemRemove;
        }

        public void RemoveConnection()
        {
            if (_items == null)
                return;
            _items.ItemAdd -= ProcessItemAdd;
            _items.ItemChange -= ProcessItemChange;
            _items.ItemRemove -= ProcessItemRemove;
            _items = null;
        }
    }
}
