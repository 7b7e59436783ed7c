// Stand-in for the Windows Active Directory object-picker dialog (Tulpep.ActiveDirectoryObjectPicker),
// which no package registry here serves. It holds only the members the plug-in calls. There is
// no directory to pick from on this machine, so the dialog closes at once without a selection.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    [Flags]
    public enum ObjectTypes
    {
        None = 0,
        Users = 1,
        Groups = 2,
    }

    [Flags]
    public enum Locations
    {
        None = 0,
        JoinedDomain = 1,
        EnterpriseDomain = 2,
        GlobalCatalog = 4,
        ExternalDomain = 8,
    }

    public class DirectoryObject
    {
        public object[] FetchedAttributes { get; } = new object[0];
    }

    public class DirectoryObjectPickerDialog : CommonDialog
    {
        public ObjectTypes AllowedObjectTypes { get; set; }
        public ObjectTypes DefaultObjectTypes { get; set; }
        public Locations AllowedLocations { get; set; }
        public Locations DefaultLocations { get; set; }
        public bool MultiSelect { get; set; }
        public string TargetComputer { get; set; }
        public bool SkipDomainControllerCheck { get; set; }
        public bool ShowAdvancedView { get; set; }
        public Collection<string> AttributesToFetch { get; } = new Collection<string>();
        public DirectoryObject[] SelectedObjects { get; private set; } = new DirectoryObject[0];

        public override void Reset()
        {
            SelectedObjects = new DirectoryObject[0];
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            return false;
        }
    }
}
