using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Loads a model file from resources/base-models into memory for
    /// <c>new InferenceSession(byte[], SessionOptions)</c>.
    /// The file is handed to ONNX Runtime as it is (a plain ONNX model); the maker's
    /// protected .cfm format and its key are not part of this code, so such files are not read.
    /// </summary>
    public static class ProtectedModelLoader
    {
        public static byte[] LoadModel(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
