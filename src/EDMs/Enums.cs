namespace EDMs
{
    /// <summary>
    /// Object types in permission checks (the values of BLL.Security.Permissions.Types); callers
    /// pass these where an int is expected.
    /// </summary>
    public static class FunctionalArea
    {
        public const int Charts = 1;
    }

    /// <summary>Actions in permission checks (BLL.Security.Permissions.Actions: View = 1).</summary>
    public enum ActionType
    {
        view = 1,
        execute = 3
    }
}
