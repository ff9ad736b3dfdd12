// Stand-in for the Add-in Express Outlook forms manager (forms embedded in Outlook windows): the host shows a form for an inspector.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace AddinExpress.OL
{
    public enum ADXOlCachingStrategy { }
    [Flags]
    public enum ADXOlInspectorItemTypes { }
    public enum ADXOlInspectorLayout { }
    public enum ADXOlInspectorMode { }

    /// <summary>A form shown inside an Outlook window; InspectorObj is the window it is shown in.</summary>
    public class ADXOlForm : Form
    {
        public delegate void BeforeFormShow_EventHandler();

        public object InspectorObj { get; set; }
        public event BeforeFormShow_EventHandler ADXBeforeFormShow;

        /// <summary>Outlook is about to show the form.</summary>
        public void RaiseBeforeFormShow() => ADXBeforeFormShow?.Invoke();
    }

    public class ADXOlFormsManager : Component
    {
        public ADXOlFormsManager(IContainer container) { container?.Add(this); }

        public ADXAddinModule Owner { get; private set; }
        public Collection<ADXOlFormsCollectionItem> Items { get; } = new Collection<ADXOlFormsCollectionItem>();

        public void SetOwner(ADXAddinModule owner) => Owner = owner;
    }

    /// <summary>Which form class is shown in which Outlook windows, and the form instances now shown.</summary>
    public class ADXOlFormsCollectionItem : Component
    {
        private readonly List<ADXOlForm> _instances = new List<ADXOlForm>();

        public ADXOlFormsCollectionItem(IContainer container) { container?.Add(this); }

        public ADXOlCachingStrategy Cached { get; set; }
        public string FormClassName { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorMode InspectorMode { get; set; }
        public bool UseOfficeThemeForBackground { get; set; }

        public int FormInstanceCount => _instances.Count;
        public ADXOlForm FormInstances(int index) => _instances[index];

        /// <summary>An inspector opens: the form of FormClassName is created for it (once per inspector), gets InspectorObj and ADXBeforeFormShow.</summary>
        public ADXOlForm ShowForm(object inspector)
        {
            var form = _instances.FirstOrDefault(f => f.InspectorObj == inspector);
            if (form == null)
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(FormClassName)).First(t => t != null);
                form = (ADXOlForm)Activator.CreateInstance(type);
                form.InspectorObj = inspector;
                _instances.Add(form);
            }
            form.RaiseBeforeFormShow();
            return form;
        }
    }
}
