/// <summary>
/// Holds internal version-string constants for Fody, ReactiveUI, AnotarLog4Net and Costura.
/// </summary>
class ProcessedByFody
{
    internal const string FodyVersion = "2.1.0";

    internal const string ReactiveUI = "2.2.10";

    internal const string AnotarLog4Net = "3.3.0";

    internal const string Costura = "1.6.2.0";
}
