// Stands in for the Catalyst NLP engine's PartOfSpeech enum: the universal POS tags.
namespace IxvoNo.Catalyst.Base;

/// <summary>Universal Dependencies part-of-speech tags.</summary>
public enum PartOfSpeech
{
    ADJ,
    ADP,
    ADV,
    AUX,
    CCONJ,
    DET,
    INTJ,
    NOUN,
    NUM,
    PART,
    PRON,
    PROPN,
    PUNCT,
    SCONJ,
    SYM,
    VERB,
    X,
}
