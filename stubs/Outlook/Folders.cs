// Stand-in for the Outlook object model's stores, folders and item collections (with their ItemAdd/ItemChange/ItemRemove events).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void ItemsEvents_ItemRemoveEventHandler();

    /// <summary>A 1-based collection, as Outlook's collections are.</summary>
    public class OutlookCollection<T> : IEnumerable
    {
        protected readonly List<T> List = new List<T>();
        public int Count => List.Count;
        public virtual T this[object index] => List[(int)index - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class Stores : OutlookCollection<Store>
    {
        public Store Add(Store store) { List.Add(store); return store; }
    }

    public class Store
    {
        private static readonly Dictionary<OlDefaultFolders, string> DefaultNames = new Dictionary<OlDefaultFolders, string>
        {
            { OlDefaultFolders.olFolderDeletedItems, "Deleted Items" }, { OlDefaultFolders.olFolderOutbox, "Outbox" },
            { OlDefaultFolders.olFolderSentMail, "Sent Items" }, { OlDefaultFolders.olFolderInbox, "Inbox" },
            { OlDefaultFolders.olFolderDrafts, "Drafts" }
        };

        private readonly Folder _root;

        public Store(string displayName)
        {
            DisplayName = displayName;
            StoreID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            _root = new Folder(displayName, this, null);
            foreach (var name in DefaultNames.Values)
                _root.Folders.Add(name);
        }

        public string DisplayName { get; set; }
        public string StoreID { get; }
        public MAPIFolder GetRootFolder() => _root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            if (!DefaultNames.TryGetValue(folderType, out var name))
                throw new System.Runtime.InteropServices.COMException("The default folder is not available: " + folderType);
            return _root.Folders.Cast<MAPIFolder>().FirstOrDefault(f => f.Name == name) ?? _root.Folders.Add(name);
        }
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string FolderPath { get; }
        string FullFolderPath { get; }
        Store Store { get; }
        Folders Folders { get; }
        Items Items { get; }
    }

    public class Folder : MAPIFolder
    {
        public Folder(string name, Store store, Folder parent)
        {
            Name = name;
            Store = store;
            Parent = parent;
            Folders = new Folders(this);
            Items = new Items(this);
        }

        public string Name { get; set; }
        public string FolderPath => (Parent is Folder p ? p.FolderPath : @"\") + @"\" + Name;
        public string FullFolderPath => FolderPath;
        public Store Store { get; }
        public object Parent { get; }
        public Folders Folders { get; }
        public Items Items { get; }

        internal static IEnumerable<object> AllItems(MAPIFolder folder) =>
            folder.Items.Cast<object>().Concat(folder.Folders.Cast<MAPIFolder>().SelectMany(AllItems));
    }

    public class Folders : OutlookCollection<MAPIFolder>
    {
        private readonly Folder _owner;
        public Folders(Folder owner) { _owner = owner; }

        public override MAPIFolder this[object index] =>
            index is string name ? List.First(f => f.Name == name) : base[index];

        public MAPIFolder Add(string name)
        {
            var folder = new Folder(name, _owner.Store, _owner);
            List.Add(folder);
            return folder;
        }
    }

    /// <summary>The items of a folder. Adding or removing an item raises ItemAdd / ItemRemove, as Outlook does.</summary>
    public class Items : OutlookCollection<object>
    {
        private readonly MAPIFolder _folder;
        public Items(MAPIFolder folder) { _folder = folder; }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        public event ItemsEvents_ItemChangeEventHandler ItemChange;
        public event ItemsEvents_ItemRemoveEventHandler ItemRemove;

        /// <summary>Puts an item in this folder (moving a mail out of its former folder) and raises ItemAdd.</summary>
        public object Add(object item)
        {
            if (item is MailItem mail)
            {
                (mail.Parent as MAPIFolder)?.Items.Remove(mail);
                mail.Parent = _folder;
                if (string.IsNullOrEmpty(mail.EntryID))
                    mail.EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            }
            List.Add(item);
            ItemAdd?.Invoke(item);
            return item;
        }

        public void Remove(object item)
        {
            if (List.Remove(item))
                ItemRemove?.Invoke();
        }
    }
}
