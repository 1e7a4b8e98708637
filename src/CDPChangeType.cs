namespace BrimeRel
{
    /// <summary>
    /// Type of a CDP file change: Modification/Creation/Deletion/Renaming.
    /// </summary>
    public enum CDPChangeType
    {
        Modification,
        Creation,
        Deletion,
        Renaming
    }
}
