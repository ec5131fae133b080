/*
 * Keeps the hot spots line exclusion setting, a list of strings that pair a code member id with a
 * line number, in step with the code model. The list is parsed lazily into MappedExclusion objects
 * joined to live code members. A setting change rebuilds it, and line-mapping events move or
 * delete entries as code is edited. Every change is written back through store, which pauses the
 * setting subscription so its own write does not trigger a reload. An error in either path resets
 * the setting to an empty list.
 */
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsLineExclusionListTracker
    {
        /// <summary>
        /// Last setting value read or written; its count is compared with the mapped list to detect
        /// culled entries.
        /// </summary>
        private HotSpotsLineExclusions _exclusionSettings;
        /// <summary>
        /// Parsed exclusions; null until the first lookup or settings change loads them.
        /// </summary>
        private List<MappedExclusion> _mappedExclusions;

        public HotSpotsLineExclusionListTracker()
        {
            EventRouter.SubscribeTo<SettingValueChangedEvent>( lineExclusionSettingsChanged, targetSettingId: ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id );
            EventRouter.SubscribeTo<ModelCodeMemberLinesMappedEvent>( mapLineBasedExclusions );
        }

        /// <summary>
        /// One exclusion tied to a live code member; SettingString is the form persisted in the
        /// setting.
        /// </summary>
        public class MappedExclusion
        {
            public string SettingString { get; private set; }
            public bool Dirty { get; set; }

            public MappedExclusion( ModelCodeMember codeMember, int lineNumber, string settingString )
            {
                SettingString = settingString;
                LineNumber = lineNumber;
                CodeMember = codeMember;
            }

            public int LineNumber { get; private set; }
            public ModelCodeMember CodeMember { get; }

            public void Map( int newLineNumber )
            {
                Dirty = newLineNumber != LineNumber;

                if ( Dirty )
                {
                    LineNumber = newLineNumber;
                    SettingString = CodeMember.Id + "-" + LineNumber;
                }
            }
        }

        /// <summary>
        /// Loads the list on first use. The result is a deferred filter over the live list, so
        /// callers must not remove entries while enumerating it.
        /// </summary>
        public IEnumerable<MappedExclusion> GetExclusionsForCodeMember( ModelCodeMember modelCodeMember )
        {
            if ( _mappedExclusions == null )
                refreshSettings();

            return _mappedExclusions.Where( me => me.CodeMember == modelCodeMember );
        }

        private void lineExclusionSettingsChanged( SettingValueChangedEvent obj )
        {
            refreshSettings();
        }

        /// <summary>
        /// On any exception, the error is logged if a handler is registered. Both setting targets
        /// are then overwritten with an empty or null list so the bad data cannot fail again.
        /// </summary>
        private void doWithExceptionHandling( Action action )
        {
            try
            {
                action.Invoke();
            }
            catch ( Exception ex )
            {
                if ( ServiceLocator.Instance.Contains<IErrorHandler>() )
                    ServiceLocator.Get<IErrorHandler>().LogException( ex );

                // Something is wrong with the data here.  Wipe it and try again
                EventRouter.UnsubscribeFrom<SettingValueChangedEvent>( lineExclusionSettingsChanged, targetSettingId: ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id );

                var shared = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();

                _exclusionSettings = new HotSpotsLineExclusions( Array.Empty<string>() );
                _mappedExclusions = new List<MappedExclusion>();

                // Mirrors store: the empty list goes to the target picked by the sharing setting,
                // and null goes to the other.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(
                        ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList,
                        new SnapshotSettingsTarget( shared ) ),
                    _exclusionSettings );

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(
                        ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList,
                        new SnapshotSettingsTarget( !shared ) ),
                    null );

                EventRouter.SubscribeTo<SettingValueChangedEvent>( lineExclusionSettingsChanged, targetSettingId: ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id );
            }
        }

        private void mapLineBasedExclusions( ModelCodeMemberLinesMappedEvent linesMappedEvent )
        {
            doWithExceptionHandling( () =>
            {
                var dirty = false;

                var exclusionsToDelete = new List<MappedExclusion>();

                foreach ( var mappedExclusion in GetExclusionsForCodeMember( linesMappedEvent.CodeMember ) )
                {
                    // A negative mapped line means the excluded line no longer exists, so the
                    // entry is dropped.
                    var mappedLine = linesMappedEvent.LineMap.GetUpdatedLineForLine( mappedExclusion.LineNumber );

                    if ( mappedLine < 0 )
                    {
                        exclusionsToDelete.Add( mappedExclusion );
                        dirty = true;
                    }
                    else
                    {
                        mappedExclusion.Map( mappedLine );
                        dirty = dirty || mappedExclusion.Dirty;
                    }
                }

                // Removal waits until after the loop because the enumerated sequence filters
                // _mappedExclusions itself.
                if ( exclusionsToDelete.Any() )
                    _mappedExclusions.RemoveAll( me => exclusionsToDelete.Contains( me ) );

                // Writes back only when a line moved or an entry was deleted.
                if ( dirty )
                    store();
            } );
        }

        private void refreshSettings()
        {
            doWithExceptionHandling( () =>
            {
            _exclusionSettings = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Get();

            // Without persisted model data no member can be matched, so the list is left empty and
            // the setting is not rewritten.
            var mappedComponents = ServiceLocator.Get<IClientModelPersister>().ModelData;

            if ( mappedComponents == null )
            {
                _mappedExclusions = new List<MappedExclusion>();
                return;
            }

            var components = mappedComponents.Components;

            var cleanedExclusions = _exclusionSettings.Select( e =>
            {
                var split = e.Split( '-' );
                if ( split.Length != 2 )
                    return null;

                if ( !int.TryParse( split[ 1 ], out var lineNumber ) )
                    return null;

                if ( String.IsNullOrEmpty( split[ 0 ] ) )
                    return null;

                return new
                {
                    Id = new MemberId( split[ 0 ] ),
                    LineNumber = lineNumber,
                    SettingString = e
                };
            } ).Where( s => s != null ).ToList();

            // Inner join against every code member of every component, so entries whose member is
            // no longer in the model are dropped too.
            _mappedExclusions = cleanedExclusions.Join(
                components.SelectMany( c => c.CodeMembers ),
                s => s.Id,
                cm => cm.Id,
                ( s, cm ) => new MappedExclusion( cm, s.LineNumber, s.SettingString ) ).ToList();

            //Some records may have been culled due to invalid data, ensure they are removed from the setting value.
            if ( _exclusionSettings.Count != _mappedExclusions.Count )
                store();
            } );
        }

        private void store()
        {
            // Unsubscribing first keeps the setting writes below from re-entering refreshSettings
            // and rebuilding the list partway through the store.
            EventRouter.UnsubscribeFrom<SettingValueChangedEvent>( lineExclusionSettingsChanged, targetSettingId: ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id );

            _mappedExclusions.ForEach( e => e.Dirty = false );

            _exclusionSettings = new HotSpotsLineExclusions( _mappedExclusions.Select( m => m.SettingString ).ToArray() );

            // The list is written to the target chosen by the sharing setting, and the other
            // target is set to null so only one copy holds values.
            var shared = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(
                    ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList,
                    new SnapshotSettingsTarget( shared ) ),
                _exclusionSettings );

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(
                    ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList,
                    new SnapshotSettingsTarget( !shared ) ),
                null );

            EventRouter.SubscribeTo<SettingValueChangedEvent>( lineExclusionSettingsChanged, targetSettingId: ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList.Id );
        }
    }
}
