/*
 * Reconciles a client-side model component with a fresh snapshot component, matching code and
 * content members by Id. Matched members are kept and updated, missing ones are dropped, and
 * snapshot-only ones are added as new model members. Code member changes are mirrored into the
 * coverage database, including line remapping when cached content differs. Members dropped during
 * alignment are remembered in instance sets, which AlignModelTest later uses to detach tests from
 * them, so tests should be aligned after their components.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Model
{
    public class ClientModelAlignmentAction
    {
        /// <summary>
        /// Accumulates across every alignment done by this instance; nothing here clears it, so
        /// AlignModelTest sees every removal recorded so far.
        /// </summary>
        private readonly HashSet<ModelCodeMember> _removedModelCodeMembers = new HashSet<ModelCodeMember>();
        private readonly HashSet<ModelContentMember> _removedModelContentMembers = new HashSet<ModelContentMember>();

        /// <summary>
        /// A null model component yields a fresh one named after the snapshot, so every snapshot
        /// member is then added as new.
        /// </summary>
        public ModelComponent AlignModelComponentWithSnapshotComponent(ModelComponent modelComponent, SnapshotComponent snapshotComponent, CoverageDatabase coverageDatabase)
        {
            if (modelComponent == null)
                modelComponent = new ModelComponent{UniqueName = snapshotComponent.UniqueName};

            try
            {
                alignComponent(modelComponent, snapshotComponent, coverageDatabase);
            }
            catch (System.Exception e)
            {
                // On failure the partly aligned component is discarded and alignment is redone
                // from an empty component, so all snapshot members are re-added; removals already
                // recorded stay in the sets.
                ServiceLocator.Get<IErrorHandler>().LogException(e);
                
                modelComponent = new ModelComponent {UniqueName = snapshotComponent.UniqueName};
                // This retry is not inside the try, so a second failure propagates to the caller.
                alignComponent(modelComponent, snapshotComponent, coverageDatabase);
            }

            return modelComponent;
        }

        private void alignComponent(ModelComponent modelComponent, SnapshotComponent snapshotComponent, CoverageDatabase coverageDatabase)
        {
            modelComponent.DteName = snapshotComponent.DteName;
            modelComponent.VisibleTargetFramework = snapshotComponent.VisibleTargetFramework;
            modelComponent.SnapshotComponent = snapshotComponent;
            modelComponent.State.ApplyLoadErrors(snapshotComponent.LoadErrors);

            alignCodeMembers(modelComponent, snapshotComponent, coverageDatabase);
            alignContentMembers(modelComponent, snapshotComponent);
        }

        private void alignCodeMembers(ModelComponent modelComponent, SnapshotComponent snapshotComponent, CoverageDatabase coverageDatabase)
        {
            // ToDictionary throws on duplicate Ids, which would trigger the rebuild path above.
            var snapshotCodeMembers = snapshotComponent.Members.OfType<CodeMember>().ToDictionary(c => c.Id);
            // The extra 5 slots are only headroom for newly added members.
            var newCodeMembersList = new List<ModelCodeMember>(modelComponent.CodeMembers.Length + 5);

            foreach (var modelCodeMember in modelComponent.CodeMembers)
            {
                var snapshotCodeMember = snapshotCodeMembers.TryGet(modelCodeMember.Id);
                // Removing each matched Id leaves only snapshot members that have no model
                // counterpart.
                snapshotCodeMembers.Remove(modelCodeMember.Id);

                if (snapshotCodeMember == null)
                {
                    // Removed members are dropped from the new array and unlinked from their
                    // snapshot member and from coverage data.
                    _removedModelCodeMembers.Add(modelCodeMember);
                    modelCodeMember.CodeMember = null;
                    coverageDatabase.RemoveCodeMemberFromDatabase(modelCodeMember);
                    Logger.LogLine("Removed model code member: " + modelCodeMember.Id);
                }
                else
                {
                    alignCodeMember(modelCodeMember, snapshotCodeMember, coverageDatabase);
                    newCodeMembersList.Add(modelCodeMember);
                }
            }

            // Whatever remains is new; the resulting array keeps surviving members in their old
            // order, followed by new ones.
            foreach (var snapshotCodeMember in snapshotCodeMembers.Values)
            {
                var modelCodeMember = new ModelCodeMember(modelComponent, snapshotCodeMember);
                newCodeMembersList.Add(modelCodeMember);
                coverageDatabase.AddCodeMember(modelCodeMember, snapshotCodeMember.NumberOfLinesInContent);
            }

            modelComponent.CodeMembers = newCodeMembersList.ToArray();
        }

        private void alignContentMembers(ModelComponent modelComponent, SnapshotComponent snapshotComponent)
        {
            var snapshotContentMembers = snapshotComponent.Members.OfType<ContentMember>().ToDictionary(c => c.Id);
            var newContentMembersList = new List<ModelContentMember>(modelComponent.ContentMembers.Length + 5);

            foreach (var modelContentMember in modelComponent.ContentMembers)
            {
                var snapshotContentMember = snapshotContentMembers.TryGet(modelContentMember.Id);
                snapshotContentMembers.Remove(modelContentMember.Id);

                // Content members carry no coverage data, so removal only records and logs them.
                if (snapshotContentMember == null)
                {
                    _removedModelContentMembers.Add(modelContentMember);
                    Logger.LogLine("Removed model content member: " + modelContentMember.Id);
                }
                else
                {
                    modelContentMember.ContentMember = snapshotContentMember;
                    newContentMembersList.Add(modelContentMember);
                }
            }

            foreach (var snapshotContentMember in snapshotContentMembers.Values)
            {
                var modelContentMember = new ModelContentMember(modelComponent, snapshotContentMember);
                newContentMembersList.Add(modelContentMember);
            }

            modelComponent.ContentMembers = newContentMembersList.ToArray();
        }

        private void alignCodeMember(ModelCodeMember modelCodeMember, CodeMember snapshotCodeMember, CoverageDatabase coverageDatabase)
        {
            // Content is read before clearing the cache, so cachedContent holds the text from the
            // previous alignment.
            var cachedContent = modelCodeMember.Content;
            modelCodeMember.ClearCachedContent();

            var newContent = snapshotCodeMember.Content;
            modelCodeMember.CodeMember = snapshotCodeMember;

            // With no cached content there is no baseline to diff against, so line maps and
            // coverage lines are left unchanged.
            if (cachedContent != null)
            {
                if (cachedContent == newContent)
                {
                    //nothing has changed
                    var noChangesLineMap = new DocumentLineMap(snapshotCodeMember.NumberOfLinesInContent, snapshotCodeMember.NumberOfLinesInContent);
                    snapshotCodeMember.LineTracker.RewriteMapsFromBase(noChangesLineMap);
                    return;
                }

                // Otherwise a line map is derived from the old and new text and applied to both
                // the tracker and the stored coverage lines, keeping them aligned.
                var lineMap = LineMapGenerator.GenerateMapFromTextLineChanges(cachedContent, newContent);
                snapshotCodeMember.LineTracker.RewriteMapsFromBase(lineMap);
                coverageDatabase.MapLinesInDatabase(modelCodeMember, lineMap);
            }
        }

        public void AlignModelTest(ModelTest test)
        {
            // Relies on the test's component having been aligned already, so the snapshot
            // reference is current.
            test.SnapshotComponent = test.ModelComponent.SnapshotComponent;

            if (test.EntryLocation != null)
            {
                // An entry point inside a removed code member no longer exists, so the location is
                // cleared.
                if (_removedModelCodeMembers.Contains(test.EntryLocation.ModelCodeMember))
                    test.EntryLocation = null;
            }

            // Drops accessed content members that alignment removed; a null list is skipped.
            test.ContentMembersAccessedDuringExecution?.RemoveAll(_removedModelContentMembers.Contains);
        }
    }
}
