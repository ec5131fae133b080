using System;

namespace nCrunch.Common.Settings
{
    /// <summary>
    /// Values combine as bit flags; EngineMode is Global together with GridNode, 1 | 8 = 9.
    /// </summary>
    [Flags]
    public enum SettingKind : long
    {
        Unknown = 0,
        Global = 1 << 0,
        Snapshot = 1 << 1,
        Component = 1 << 2,
        GridNode = 1 << 3,
        EngineMode = Global | GridNode,
        // Where a setting applies. Task settings are component settings passed to build and
        // analysis tasks, so both task kinds carry the Component and Task flags.
        Project = Component,
        Task = 1 << 4,
        AnalysisTask = Component | Task | 1 << 5,
        BuildTask = Component | Task | 1 << 6,
        Engine = 1 << 7,
        Library = 1 << 8,
        Console = 1 << 9,
        GridHost = 1 << 10,
        General = 1 << 11,
        NonComponent = 1 << 12,
        // Where a setting's value is stored.
        Machine = 1 << 13,
        User = 1 << 14,
        Solution = 1 << 15,
        // How a client setting is scoped across solutions and teams.
        Single = 1 << 16,
        Multiple = 1 << 17,
        MultipleWithPerimeter = 1 << 18,
        MultipleWithInheritance = 1 << 19,
        MultipleWithSoftInheritance = 1 << 20,
        SingleTeamSetting = 1 << 21,
        SingleWithSettingMigrationExtension = 1 << 22,
        Me = 1 << 23,
        Session = 1 << 24,
        Persisted = 1 << 25,
        RequiresComponentReload = 1 << 26,
        // Console configuration file sections.
        SpecialSection = 1 << 27,
        TextFileSection = 1 << 28,
        // The names the framework modules give the kinds of their settings: each is a component
        // setting, one read inside the test process a task setting too; the values are stored
        // where the core's component settings are.
        Visible = Component,
        Shared = Component,
        ConfigurationScope = Component,
        ImpactsTestStates = Component,
        AffectsEngine = Component | Engine,
        FactoryExposed = AnalysisTask,
        UserEditable = Solution | Project,
        Agent = Solution | Project,
        Internal = Solution | Project,
        // The xUnit v2 module's names: a component setting read in the engine, stored with the solution.
        LightweightExecution = Component,
        StudioSpecific = Component,
        BackwardsCompatible = Solution | Project,
        // The NUnit v2 and MSpec modules' names: component settings, stored with the solution or for the user.
        Advanced = Component,
        SolutionSetting = Solution | Project,
        RuntimeIntermediateData = Component,
        UserPrivate = User | Project
    }
}
