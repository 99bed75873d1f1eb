// Stand-in for the Fungus package: src only imports the namespace (`using Fungus;`); nothing of it is called.
namespace Fungus
{
    internal static class FungusPackage { }
}
