// Namespaces that some files import and use nothing from.
namespace IxvoNo.Internal.Logging { }
namespace IxvoNo.Internal.DataStore.Impl { }
namespace IxvoNo.Internal.Logic { }
namespace IxvoNo.Jieba.Segmenter.Common { }
namespace IxvoNo.Lexicon.Builders { }
namespace IxvoNo.Lemmatizer { }
