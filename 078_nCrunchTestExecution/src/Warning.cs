/*
 * Bundles a warning's display name and description with a typed identity built from the given id
 * string, all set once at construction.
 */
namespace nCrunch.TestExecution
{
    public class Warning
    {
        public Warning(string id, string name, string description)
        {
            Id = new WarningId(id);
            Name = name;
            Description = description;
        }

        public WarningId Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }
}
