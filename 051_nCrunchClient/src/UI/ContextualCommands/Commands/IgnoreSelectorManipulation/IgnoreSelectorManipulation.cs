/*
 * Edits ignored-test selectors for each component at three nested levels: project, fixture and
 * test. Each level builds the selector that would ignore it and finds its parent and child levels.
 * Unignoring a level removes its own selector, breaks any ignore inherited from an ancestor into
 * selectors for its sibling levels, and clears selectors on its descendants. SelectorManipulator
 * loads each component's selectors from settings on first use and records which components
 * changed. ApplySelectorChanges writes those sets back at the chosen sharing scope and clears the
 * other scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core.Configuration.IgnoredTestSelectors;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.ContextualCommands.Commands.IgnoreSelectorManipulation
{
	public abstract class IgnoreLevel
	{
		public ModelComponent Component { get; private set; }

		protected IModelDataStore _dataStore;
		protected SelectorManipulator _manipulator;

		protected abstract IList<IgnoreLevel> GetParentLevels();
		protected abstract IList<IgnoreLevel> GetChildLevels();
		protected abstract ITestSelector CreateSelector();

		protected IgnoreLevel(IModelDataStore dataStore, SelectorManipulator manipulator, ModelComponent component)
		{
			_manipulator = manipulator;
			_dataStore = dataStore;
			Component = component;
		}

		/// <summary>
		/// A level counts as ignored if its own selector exists or any ancestor's does, checked
		/// recursively upward.
		/// </summary>
		private bool isIgnored()
		{
			if (selectorExists())
				return true;

			return GetParentLevels().Any(l => l.isIgnored());
		}

		private bool selectorExists()
		{
			return _manipulator.FindMatchingSelector(Component, CreateSelector()) != null;
		}

		/// <summary>
		/// The level's own selector is removed first, so isIgnored then reports only ignores
		/// inherited from ancestors.
		/// </summary>
		public void UnignoreTestsAtLevel()
		{
			if (selectorExists())
				_manipulator.RemoveSelector(Component, CreateSelector());

			if (isIgnored())
			{
				// This is easiest just to delete the ignore and replace it with "any" ignores, thereby preserving most of the ignore list in tact
				foreach (IgnoreLevel parent in GetParentLevels())
					parent.BreakUpIgnoreAtParentLevel(this);
			}

			RemoveChildLevelSelectors();
		}

		public void RemoveChildLevelSelectors()
		{
			foreach (IgnoreLevel child in GetChildLevels())
			{
				if (child.selectorExists())
					_manipulator.RemoveSelector(child.Component, child.CreateSelector());

				child.RemoveChildLevelSelectors();
			}
		}

		/// <summary>
		/// Replaces this level's direct or inherited ignore with selectors for every child except
		/// the given one, then repeats upward so each ancestor's ignore is broken up the same way.
		/// Example: unignoring one test in an ignored fixture leaves selectors for that fixture's
		/// other tests.
		/// </summary>
		public void BreakUpIgnoreAtParentLevel(IgnoreLevel childLevel)
		{
			if (!isIgnored())
			{
				return;
			}

			if (selectorExists())
				_manipulator.RemoveSelector(Component, CreateSelector());

			foreach (IgnoreLevel child in GetChildLevels())
			{
				ITestSelector selector = child.CreateSelector();
				// Selector equality, not object identity, identifies the child being unignored.
				if (!selector.Equals(childLevel.CreateSelector()))
					_manipulator.AddSelector(childLevel.Component, selector);
			}

			foreach (IgnoreLevel parent in GetParentLevels())
				parent.BreakUpIgnoreAtParentLevel(this);
		}
	}

	public class TestIgnoreLevel : IgnoreLevel
	{
		private ModelTest _test;

		public TestIgnoreLevel(IModelDataStore dataStore, SelectorManipulator manipulator, ModelTest test)
			: base(dataStore, manipulator, test.ModelComponent)
		{
			_dataStore = dataStore;
			_test = test;
		}

		protected override IList<IgnoreLevel> GetParentLevels()
		{
			// The parent fixture is found in the data store by the test's fixture name.
			return new IgnoreLevel[] { new FixtureIgnoreLevel(_dataStore, _manipulator, _dataStore.GetTest(_test.TestName.TestFixtureName)) };
		}

		protected override IList<IgnoreLevel> GetChildLevels()
		{
			// Tests are leaves and have no child levels.
			return new List<IgnoreLevel>();
		}

		protected override ITestSelector CreateSelector()
		{
			return new NamedTestSelector
				{
					TestName = _test.TestName.FullTestName,
					Capability = _test.TestName.DistributedCapability,
					DuplicatedDimension = _test.TestName.DuplicatedDimension
				};
		}
	}

	public class FixtureIgnoreLevel : IgnoreLevel
	{
		private ModelTest _fixture;

		public FixtureIgnoreLevel(IModelDataStore dataStore, SelectorManipulator manipulator, ModelTest fixture)
			: base(dataStore, manipulator, fixture.ModelComponent)
		{
			_dataStore = dataStore;
			_fixture = fixture;
		}

		protected override IList<IgnoreLevel> GetParentLevels()
		{
			// A fixture's parent is the project level of the same component.
			return new List<IgnoreLevel> {new ProjectIgnoreLevel(_dataStore, _manipulator, _fixture.ModelComponent)};
		}

		protected override IList<IgnoreLevel> GetChildLevels()
		{
			return _dataStore.GetAllTestsForFixture(_fixture.TestName)
				.Select(t => (IgnoreLevel) new TestIgnoreLevel(_dataStore, _manipulator, t)).ToList();
		}

		protected override ITestSelector CreateSelector()
		{
			return new FixtureTestSelector
				{
					FixtureName = _fixture.TestName.FixtureNameWithParameters,
					Dimension = _fixture.TestName.DistributedCapability
				};
		}
	}

	public class ProjectIgnoreLevel : IgnoreLevel
	{
		public ProjectIgnoreLevel(IModelDataStore dataStore, SelectorManipulator manipulator, ModelComponent component)
			: base(dataStore, manipulator, component)
		{
		}

		protected override IList<IgnoreLevel> GetParentLevels()
		{
			// The project is the top level and has no parents.
			return new IgnoreLevel[] {};
		}

		protected override IList<IgnoreLevel> GetChildLevels()
		{
			// Child fixtures are the component's tests that are flagged as fixture tests.
			return _dataStore.GetAllTestsForComponent(Component).Where(t => t.TestName.IsFixtureTest).Select(t => (IgnoreLevel) new FixtureIgnoreLevel(_dataStore, _manipulator, t)).ToList();
		}

		protected override ITestSelector CreateSelector()
		{
			// An all-tests selector ignores the whole component.
			return new AllTestsSelector();
		}
	}

	public class SelectorManipulator
	{
		/// <summary>
		/// Working copy of ignore selectors for each component, filled lazily from settings.
		/// </summary>
		private IDictionary<ModelComponent, HashSet<ITestSelector>> _componentSelectors;
		/// <summary>
		/// Components touched by AddSelector or RemoveSelector; only these are written back.
		/// </summary>
		private HashSet<ModelComponent> _updatedComponents = new HashSet<ModelComponent>();

		public SelectorManipulator()
		{
			_componentSelectors = new Dictionary<ModelComponent, HashSet<ITestSelector>>();
		}

		private void ensureComponentSelectorsAreLoaded(ModelComponent component)
		{
			if (_componentSelectors.ContainsKey(component))
				return;

			_componentSelectors[component] =
				ServiceLocator.Get<ClientSettings>().IgnoredTests.Get(component.UniqueName).ToHashSet();
		}

		public void AddSelector(ModelComponent component, ITestSelector selector)
		{
			getApplicableSelectorSet(component).Add(selector);
			_updatedComponents.Add(component);
		}

		public ITestSelector FindMatchingSelector(ModelComponent component, ITestSelector comparableSelector)
		{
			// Finds a selector by CompareTo returning zero rather than by hash-set lookup.
			return getApplicableSelectorSet(component).FirstOrDefault(s => s.CompareTo(comparableSelector) == 0);
		}

		private HashSet<ITestSelector> getApplicableSelectorSet(ModelComponent component)
		{
			ensureComponentSelectorsAreLoaded(component);
			return _componentSelectors[component];
		}

		public void RemoveSelector(ModelComponent component, ITestSelector selector)
		{
			getApplicableSelectorSet(component).Remove(selector);
			_updatedComponents.Add(component);
		}

		/// <summary>
		/// Edits stay in memory until this call writes them to the settings block.
		/// </summary>
		public void ApplySelectorChanges()
		{
			IClientSettingsBlock settingsBlock = ServiceLocator.Get<IClientSettingsBlock>();
			ClientSettings config = ServiceLocator.Get<ClientSettings>();

			// The sharing option picks which scope receives the selector sets; the other scope is
			// set to null.
			bool shareIgnoredTestsAcrossAllMachines = config.ShareTestsIgnoredByNCrunch.Get();
			foreach (ModelComponent component in _updatedComponents)
			{
				settingsBlock.SetSettingValue(
					new TargetedSetting(config.IgnoredTests, new ComponentSettingsTarget(component.UniqueName, shareIgnoredTestsAcrossAllMachines)),
					_componentSelectors[component].ToArray());

				//Clear the setting defined at the other scope (in case the setting has been updated after being changed)
				settingsBlock.SetSettingValue(
					new TargetedSetting(config.IgnoredTests, new ComponentSettingsTarget(component.UniqueName, !shareIgnoredTestsAcrossAllMachines)),
					null);
			}
		}

		public HashSet<ModelComponent> GetUpdatedComponents()
		{
			return _updatedComponents;
		}
	}
}
