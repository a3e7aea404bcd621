// Stands in for the ONNX side of the NLP engine (IxvoNo.Onnx); no ONNX runtime is here, so no model is run.
using IxvoNo.Catalyst;
using IxvoNo.Catalyst.Mosaik.Core;

namespace IxvoNo.Onnx;

/// <summary>Holds the <c>*.onnx</c> model files found in the directories registered.</summary>
public class OnnxModelRegistry
{
    public List<string> ModelFiles { get; } = new();

    public void RegisterModelsDirectory(string dir)
    {
        ModelFiles.AddRange(Directory.GetFiles(dir, "*.onnx"));
    }
}

public class OnnxPipelineFactory
{
    public OnnxPipelineFactory(OnnxModelRegistry registry)
    {
        Registry = registry;
    }

    public OnnxModelRegistry Registry { get; }

    /// <summary>The ONNX step for the language: none, as the stand-in runs no ONNX model.</summary>
    public IProcess? CreatePipeline(Language lang) => null;
}
