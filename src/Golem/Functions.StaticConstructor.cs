public static partial class Functions {
    /// <summary>
    /// The static constructor is empty and does no work when the class is first used.
    /// </summary>
    static Functions() {
    }
}
