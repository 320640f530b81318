// Stand-in di Luxand FaceSDK (libreria esterna non disponibile): il programma non ne chiama nulla,
// un file lo importa soltanto; qui c'e' solo lo spazio dei nomi.
namespace Luxand;

internal static class FSDK
{
}
