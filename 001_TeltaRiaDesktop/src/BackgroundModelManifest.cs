/*
 * Holds the installed segmentation model's contract, read from a JSON manifest, and rejects any
 * contract the engine cannot feed. A valid contract has a bare .onnx file name, a 64-character hex
 * hash and named tensors. Input must be NHWC RGB scaled to 0..1 and stretched, and the output must
 * be a single channel matching the input's height and width.
 */
namespace TeltaRia.Desktop;

internal sealed class BackgroundModelManifest
{
    internal void Validate() => Validate("person_probability");

    internal void Validate(string outputSemantics)
    {
        // Comparing against Path.GetFileName rejects any directory part in ModelFile. Example: an
        // input shape of [1,256,256,3] passes only with an output shape of exactly [1,256,256,1].
        if (Path.GetFileName(ModelFile) != ModelFile ||
            !ModelFile.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase) ||
            Sha256.Length != 64 ||
            !Sha256.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(InputName) ||
            string.IsNullOrWhiteSpace(OutputName) ||
            Layout != "NHWC" ||
            Normalization != "rgb_0_1" ||
            OutputSemantics != outputSemantics ||
            Resize != "stretch" ||
            InputShape.Length != 4 ||
            InputShape[0] != 1 ||
            InputShape[3] != 3 ||
            InputShape[1] is < 16 or > 512 ||
            InputShape[2] is < 16 or > 512 ||
            !OutputShape.AsSpan().SequenceEqual([1, InputShape[1], InputShape[2], 1]))
        {
            throw new InvalidDataException(
                "The installed background model contract is invalid. Repair the TeltaRia installation.");
        }
    }
    public string ModelFile { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string InputName { get; set; } = "";
    public string OutputName { get; set; } = "";
    public int[] InputShape { get; set; } = [];
    public int[] OutputShape { get; set; } = [];
    public string Layout { get; set; } = "";
    public string Normalization { get; set; } = "";
    public string OutputSemantics { get; set; } = "";
    public string Resize { get; set; } = "";
}
