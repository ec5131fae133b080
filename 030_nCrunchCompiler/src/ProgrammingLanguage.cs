namespace nCrunch.Compiler
{
    /// <summary>
    /// The language a project is written in, as far as builds and IL hashing need to tell.
    /// </summary>
    public enum ProgrammingLanguage
    {
        Unknown,
        CSharp,
        VisualBasic,
        FSharp,
        CPlusPlus
    }
}
