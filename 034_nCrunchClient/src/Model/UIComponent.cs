/*
 * Holds one component's client-side state: its name, a status object created by the constructor,
 * the code members known for it and a snapshot component. Code members are found by file path
 * through a dictionary built on the first lookup and dropped whenever the member array is
 * replaced. Two properties sort the current status into out-of-date and failed-build groups.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public class UIComponent
    {
        /// <summary>
        /// Null until the first lookup and reset by the CodeMembers setter.
        /// </summary>
        private IDictionary<FilePath, UICodeMember> _memberLookup;

        /// <summary>
        /// Starts empty, so a lookup before any assignment builds an empty dictionary instead of
        /// failing.
        /// </summary>
        private UICodeMember[] _codeMembers = new UICodeMember[0];

        private string _dteName;
        private UIComponentState _state;
        private SnapshotComponent _snapshotComponent;

        public UIComponent()
        {
            State = new UIComponentState();
        }

        public string DteName
        {
            get { return _dteName; }
            set { _dteName = value; }
        }

        public UIComponentState State
        {
            get { return _state; }
            private set { _state = value; }
        }
        
        public UICodeMember[] CodeMembers
        {
            get { return _codeMembers; }
            set
            {
                _codeMembers = value;
                // Forces the next lookup to rebuild from the new array; changing the array's
                // elements in place does not reset it.
                _memberLookup = null;
            }
        }

        public UICodeMember GetCodeMemberByFilePath(FilePath filePath)
        {
            if (_memberLookup == null)
                _memberLookup = CodeMembers.ToDictionary(x => x.FilePath);

            return _memberLookup.TryGet(filePath);
        }

        public SnapshotComponent SnapshotComponent
        {
            get { return _snapshotComponent; }
            set { _snapshotComponent = value; }
        }

        public bool IsOutOfDate
        {
            get
            {
                // Statuses not listed count as up to date.
                switch (State.Status)
                {
                    case UIComponentStatus.NotBuilt:
                    case UIComponentStatus.Ignored:
                    case UIComponentStatus.BuildingForFirstTime:
                    case UIComponentStatus.LastBuildSuccessfulAndOutOfDate:
                    case UIComponentStatus.LastBuildSuccessfulAndRebuilding:
                    case UIComponentStatus.LastBuildFailedAndOutOfDate:
                    case UIComponentStatus.LastBuildFailedAndRebuilding:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool HasFailedBuild
        {
            get
            {
                // A status can fall into both groups; LastBuildFailedAndRebuilding makes both
                // properties return true.
                switch (State.Status)
                {
                    case UIComponentStatus.LastBuildFailedAndOutOfDate:
                    case UIComponentStatus.LastBuildFailedAndRebuilding:
                    case UIComponentStatus.BuildFailed:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public override string ToString()
        {
            // Gives an empty string when the name is unset.
            return DteName ?? "";
        }
    }
}
