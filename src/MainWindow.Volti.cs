using OpenCvSharp;
using Photobooth.Vision;

namespace Photobooth;

// Il conteggio dei volti dello scatto, eseguito in background da ContaVolti.
public partial class MainWindow
{
    /// <summary>Conta i volti nella prima posa tenuta in memoria.</summary>
    private sealed class ContaVoltiPosa
    {
        public required Mat foto;

        internal int ContaNellaPosa() => FaceCounter.ContaVolti(foto);
    }

    /// <summary>Conta i volti nella foto originale letta dal disco.</summary>
    private sealed class ContaVoltiFile
    {
        public required string path;

        internal int ContaNelFile()
        {
            // Un file illeggibile da' una Mat vuota, e quindi zero volti.
            using var foto = new Mat(path, ImreadModes.Color);
            return FaceCounter.ContaVolti(foto);
        }
    }
}
