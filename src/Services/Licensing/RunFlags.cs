namespace Photobooth.Services;

/// <summary>
/// Opzioni delle prove di sviluppo lette dalle build di debug. Non c'e' un avvio con crediti finti:
/// <see cref="Local"/> resta spento e <see cref="CreditiFake"/> vale zero, cosi' i crediti arrivano
/// sempre e solo dal server.
/// </summary>
public static class RunFlags
{
    public static bool Local => false;
    public static int CreditiFake => 0;
}
