/*
 * Checks reading a prompt pack from its JSON cache in the pack folder. Items are parsed, with
 * maxPersone given as a string becoming the number 4, and the pack name is read. A pack whose only
 * prompt is blank gives null. Pack numbers 97 and 98 use throwaway folders deleted after each
 * test.
 */
using Photobooth.Services;

namespace Photobooth.Tests;

public class PromptSyncServiceTests
{
    [Fact]
    public void UnPackSiLeggeDallaSuaCacheSuDisco()
    {
        const int pack = 97;
        var cartella = PackService.GetPackFolder(pack);
        Directory.CreateDirectory(cartella);
        File.WriteAllText(Path.Combine(cartella, $"pack{pack}.json"),
            """{"fetchedAt":"2026-12-01","nome":"Anni 80","items":[{"nome":"Neon","prompt":"luci neon","motore":"m1","maxPersone":"4"},{"nome":"Vuoto","prompt":"","motore":"m1"}]}""");
        try
        {
            var items = PromptSyncService.CaricaDaCache(pack)!;
            // The item with an empty prompt is still returned; only a pack with no usable prompt
            // is rejected.
            Assert.Equal(2, items.Length);
            Assert.Equal("luci neon", items[0].Prompt);
            Assert.Equal(4, items[0].MaxPersone);
            Assert.Equal("Anni 80", PromptSyncService.NomePack(pack));
        }
        finally { Directory.Delete(cartella, true); }
    }

    [Fact]
    public void UnPackSenzaPromptNonSiUsa()
    {
        const int pack = 98;
        var cartella = PackService.GetPackFolder(pack);
        Directory.CreateDirectory(cartella);
        File.WriteAllText(Path.Combine(cartella, $"pack{pack}.json"),
            """{"items":[{"nome":"Vuoto","prompt":" ","motore":"m1"}]}""");
        try { Assert.Null(PromptSyncService.CaricaDaCache(pack)); }
        finally { Directory.Delete(cartella, true); }
    }
}
