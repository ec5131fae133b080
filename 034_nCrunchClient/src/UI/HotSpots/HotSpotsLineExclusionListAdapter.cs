/*
 * Keeps the hot spots line exclusion setting matched to the loaded model. Each setting entry joins
 * a component unique name, a member id and a line number with '-'.
 * HandleLineExclusionSettingChange parses these entries into MappedExclusion objects, and Store
 * writes them back once Map has marked any of them dirty. Parsing runs whenever the setting
 * changes and also lazily on the first GetMappingsFor call. _identifiers and _mappedLineExclusions
 * are replaced as a pair on every parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Common.Containers;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsLineExclusionListAdapter
    {
        private HotSpotsLineExclusions _identifiers;
        private List<MappedExclusion> _mappedLineExclusions;

        public HotSpotsLineExclusionListAdapter()
        {
            // The handler is registered on the core thread and is passed the line exclusion
            // setting's id, so any change re-runs the full parse.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(HandleLineExclusionSettingChange, EventSubscriptionThread.CoreThread, ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id);
        }

        private void HandleLineExclusionSettingChange()
        {
            _identifiers = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Get();
            // Both fields are reset before the null check below. With no model data, the list ends
            // up empty and _identifiers is non-null, so GetMappingsFor does not parse again.
            _mappedLineExclusions = new List<MappedExclusion>();

            var persistentModelData = ServiceLocator.Get<IClientModelPersister>().ModelData;

            if (persistentModelData == null)
                return; // No local data. Nothing to do.

            var components = persistentModelData.Components;
            bool shouldStore = false;

            foreach (string exclusion in _identifiers)
            {
                var deconstructed = exclusion.Split('-');
                var component = components.SingleOrDefault(x => x.UniqueName.ToString() == deconstructed[0]);

                if (component == null)
                {
                    // An entry whose component is not in the model is skipped, and Store is called
                    // after the loop.
                    shouldStore = true;
                    continue;
                }

                var codeMember = component.CodeMembers.SingleOrDefault(x => x.Id == new MemberId(deconstructed[1]));
                if (codeMember == null)
                {
                    shouldStore = true;
                    continue;
                }

                int lineNumber;
                // An unparseable line number drops the entry without setting shouldStore.
                if (!int.TryParse(deconstructed[2], out lineNumber))
                    continue;

                _mappedLineExclusions.Add(new MappedExclusion(component, codeMember, lineNumber));
            }

            if (shouldStore)
                Store();
        }

        /// <summary>
        /// The result is a lazy filter over the list instance current at the time of the call,
        /// matching members with the == operator.
        /// </summary>
        public IEnumerable<MappedExclusion> GetMappingsFor(ModelCodeMember codeMember)
        {
            if (_identifiers == null)
                HandleLineExclusionSettingChange();

            return _mappedLineExclusions.Where(x => x.CodeMember == codeMember);
        }

        /// <summary>
        /// Stops unless some mapping is dirty, then clears every dirty flag and rebuilds the whole
        /// identifier list in the same name-id-line format that parsing reads.
        /// </summary>
        public void Store()
        {
            if(!_mappedLineExclusions.Any(x => x.Dirty))
                return;

           _mappedLineExclusions.Where(x => x.Dirty).Do(x => x.Dirty = false);

            _identifiers = new HotSpotsLineExclusions(_mappedLineExclusions.Select(x => string.Format("{0}-{1}-{2}", x.Component.UniqueName, x.CodeMember.Id, x.LineNumber)).ToArray());
            bool shareWithTeam = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
            // The list is written to the snapshot target chosen by the team-sharing setting.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList, new SnapshotSettingsTarget(shareWithTeam)), _identifiers);
            // The other target is set to null, so the list is kept in only one of the two places.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList, new SnapshotSettingsTarget(!shareWithTeam)), null);
        }

        /// <summary>
        /// Adapts the event callback to the parameterless parser; the event's contents are ignored.
        /// </summary>
        private void HandleLineExclusionSettingChange(SettingValueChangedEvent e)
        {
            HandleLineExclusionSettingChange();
        }

        /// <summary>
        /// Ties one parsed exclusion entry to its model component and code member, and tracks
        /// whether its line number has changed since it was last stored.
        /// </summary>
        public class MappedExclusion
        {
            private bool _dirty;
            private int _lineNumber;
            private readonly ModelCodeMember _codeMember;
            private readonly ModelComponent _component;

            public MappedExclusion(ModelComponent component, ModelCodeMember codeMember, int lineNumber)
            {
                _lineNumber = lineNumber;
                _component = component;
                _codeMember = codeMember;
            }

            public bool Dirty
            {
                get { return _dirty; }
                set { _dirty = value; }
            }

            public int LineNumber
            {
                get { return _lineNumber; }
            }

            void SetLineNumber(int value)
            {
                _lineNumber = value;
            }

            public ModelCodeMember CodeMember
            {
                get { return _codeMember; }
            }

            public ModelComponent Component
            {
                get { return _component; }
            }

            /// <summary>
            /// Dirty follows only the most recent call. Mapping 42 to 45 sets it to true, while a
            /// later Map(45) sets it back to false.
            /// </summary>
            public void Map(int newLineNumber)
            {
                Dirty = newLineNumber != LineNumber;
                SetLineNumber(newLineNumber);
            }

        }
    }
}
