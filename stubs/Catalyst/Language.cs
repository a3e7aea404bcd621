// Stands in for the Catalyst NLP engine's Language enum (Mosaik.Core).
namespace IxvoNo.Catalyst.Mosaik.Core;

/// <summary>The languages the stand-in knows; its tag list is the same for each.</summary>
public enum Language
{
    English,
}
