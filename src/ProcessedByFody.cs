/// <summary>
/// Used internally to evaluate if the processing is successful.
/// </summary>
internal class ProcessedByFody
{
    /// <summary>
    /// The version of this dll.
    /// </summary>
    internal const string FodyVersion = "3.3.3.0";
    /// <summary>
    /// The version of Costura this assembly was processed with.
    /// </summary>
    internal const string Costura = "3.3.3.0";
}
