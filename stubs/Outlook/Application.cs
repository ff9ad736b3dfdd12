// Stand-in for the Outlook object model's application, session, explorer and inspector: an in-memory Outlook a host or test builds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Application
    {
        NameSpace Session { get; }
        string Version { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        NameSpace GetNamespace(string type);
        object CreateItem(OlItemType itemType);
    }

    public interface Application : _Application { }

    /// <summary>An Outlook with one default store; the host sets the active explorer and inspector.</summary>
    public class ApplicationClass : Application
    {
        public ApplicationClass()
        {
            Session = new NameSpace();
            Session.Stores.Add(new Store("Outlook Data File"));
        }

        public NameSpace Session { get; }
        public string Version { get; set; } = "16.0.0.0";
        public Explorer CurrentExplorer { get; set; }
        public Inspector CurrentInspector { get; set; }
        /// <summary>Items whose Display was called, in order.</summary>
        public List<object> DisplayedItems { get; } = new List<object>();

        public Explorer ActiveExplorer() => CurrentExplorer;
        public Inspector ActiveInspector() => CurrentInspector;

        public NameSpace GetNamespace(string type)
        {
            if (!string.Equals(type, "MAPI", StringComparison.OrdinalIgnoreCase))
                throw new COMException("Unknown namespace type: " + type);
            return Session;
        }

        public object CreateItem(OlItemType itemType)
        {
            // This stub creates only mail items and throws for every other kind, unlike real
            // Outlook, which also creates appointments, contacts, tasks and the other OlItemType
            // items.
            if (itemType != OlItemType.olMailItem)
                throw new NotSupportedException("Only mail items are supported: " + itemType);
            return new MailItem { Application = this };
        }
    }

    public class NameSpace
    {
        public Stores Stores { get; } = new Stores();
        public Store DefaultStore => Stores[1];

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => DefaultStore.GetDefaultFolder(folderType);

        /// <summary>Finds an item by EntryID in every folder of every store (or of the store given).</summary>
        public object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            var stores = Stores.Cast<Store>().Where(s => entryIDStore == null || Equals(s.StoreID, entryIDStore));
            var item = stores.SelectMany(s => Folder.AllItems(s.GetRootFolder()))
                .FirstOrDefault(i => i is MailItem m && m.EntryID == entryIDItem);
            return item ?? throw new COMException("The operation failed. An object could not be found.");
        }
    }

    public interface Explorer
    {
        Selection Selection { get; }
    }

    public class ExplorerClass : Explorer
    {
        public ExplorerClass(params object[] selected) { Selection = new Selection(selected); }

        public Selection Selection { get; set; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
    }

    public class InspectorClass : Inspector
    {
        public InspectorClass(object currentItem) { CurrentItem = currentItem; }
        public object CurrentItem { get; set; }
    }

    /// <summary>The items selected in an explorer; 1-based like every Outlook collection.</summary>
    public class Selection : IEnumerable
    {
        private readonly List<object> _items;
        public Selection(IEnumerable<object> items) { _items = items.ToList(); }

        public int Count => _items.Count;
        public object this[object index] => _items[(int)index - 1];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
