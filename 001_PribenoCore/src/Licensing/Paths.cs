namespace Pribeno.Core.Licensing;

/// <summary>Where the licence store keeps its files, under the user's application-data folder.</summary>
internal static class Paths
{
    public const string Directory = "Pribeno";
    public const string Certificate = "license.lic";
    public const string Activation = "activation.dat";
    /// <summary>Extra entropy for protecting the activation file.</summary>
    public const string SecondaryEntropy = "Pribeno.Activation";
}
