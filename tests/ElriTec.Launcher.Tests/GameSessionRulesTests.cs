/*
 * Unit tests of four rules that need no portal: the checks on the login reply packet and the
 * username read, the single donation link rewrite in plain text and in base64 CSV rows, which
 * quest voice events get played, and the centring of the launcher window inside an area.
 */
using System.Buffers.Binary;
using System.Text;

namespace ElriTec.Launcher.Tests;

public class GameSessionRulesTests
{
    private const string Link = "https://rathena.org/board/clients/donations/";

    [Fact]
    public void DirectLogin_refuses_another_account_another_packet_type_or_a_wrong_length()
    {
        // The helper builds a 64-byte buffer with the type at bytes 0–1, the declared length at
        // bytes 2–3 and account 2000001 at bytes 8–11, all little-endian. Only the type and the
        // length are varied.
        byte[] Packet(ushort type = 0x0ac4, ushort length = 64)
        {
            var packet = new byte[64];
            BinaryPrimitives.WriteUInt16LittleEndian(packet, type);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), length);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), 2000001);
            return packet;
        }
        DirectLogin.ValidateResponse(Packet(), 2000001, 2000001);
        // The same packet fails once both expected account ids are 2000002, since the packet
        // carries 2000001.
        Assert.Throws<InvalidDataException>(() => DirectLogin.ValidateResponse(Packet(), 2000002, 2000002));
        Assert.Throws<InvalidDataException>(() => DirectLogin.ValidateResponse(Packet(type: 0x0ac3), 2000001, 2000001));
        Assert.Throws<InvalidDataException>(() => DirectLogin.ValidateResponse(Packet(length: 65), 2000001, 2000001));
        // The name ends at the first NUL, so the padding and anything after it are dropped.
        Assert.Equal("alice", DirectLogin.ReadUsername("alice\0\0bob"u8));
    }

    [Fact]
    public void DonationBridge_rewrites_the_one_link_in_the_text_and_the_one_base64_row()
    {
        static string Base64(string text) => Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        // Latin1 maps each byte to one char both ways, so the surrounding text, the CRLFs and the
        // non-ASCII byte must survive unchanged; only the link is swapped.
        var text = Encoding.Latin1.GetString(DonationBridge.Rewrite(Encoding.Latin1.GetBytes($"Spenden\r\n{Link}\r\n\u00c0"), false, "http://local/"));
        Assert.Equal("Spenden\r\nhttp://local/\r\n\u00c0", text);
        // In CSV mode each row's base64 cell is decoded. The link plus "#" becomes the local URL
        // plus "#", re-encoded, while the row holding "other" keeps its bytes.
        var csv = Encoding.Latin1.GetString(DonationBridge.Rewrite(Encoding.Latin1.GetBytes($"1,{Base64(Link + "#")}\r\n2,{Base64("other")}\r\n"), true, "http://local/"));
        Assert.Equal($"1,{Base64("http://local/#")}\r\n2,{Base64("other")}\r\n", csv);
        // A text without the link and a text holding it twice both fail, so the rewrite needs
        // exactly one occurrence.
        foreach (var input in new[] { "no link", Link + Link })
            Assert.Equal("donation_link_missing", Assert.Throws<InvalidDataException>(() => DonationBridge.Rewrite(Encoding.Latin1.GetBytes(input), false, "http://local/")).Message);
    }

    [Fact]
    public void QuestVoiceSequence_plays_only_newer_revisions_of_known_files_and_stops()
    {
        var played = new List<string?>();
        var sequence = new QuestVoiceSequence(new Dictionary<string, string> { ["nx_de_a.wav"] = "/voices/nx_de_a.wav" }, played.Add);
        sequence.Reset(5);
        // Of these events only the first revision 6 event may play; the repeated revision 6, the
        // older revision 4 and the unknown file at revision 7 must not. The expected list
        // therefore holds exactly one path, and null stands for a stop.
        sequence.Accept(new QuestVoiceEvent("voice", 6, "nx_de_a.wav"));
        sequence.Accept(new QuestVoiceEvent("voice", 6, "nx_de_a.wav"));
        sequence.Accept(new QuestVoiceEvent("voice", 4, "nx_de_a.wav"));
        sequence.Accept(new QuestVoiceEvent("voice", 7, "unknown.wav"));
        sequence.Stop();
        Assert.Equal(new string?[] { null, null, "/voices/nx_de_a.wav", null, null }, played);
    }

    [Fact]
    public void LauncherPlacement_centres_and_never_leaves_the_areas_left_or_top()
    {
        // The window is centred in the area: x = 100 + (1000 − 400) / 2 = 400 and y = 50 + (800 −
        // 200) / 2 = 350.
        Assert.Equal((400, 350), LauncherPlacement.Center(100, 50, 1000, 800, 400, 200));
        // Centring a 400×300 window in a 300×200 area would give (50, 0), which lies left of and
        // above the area, so the result is clamped to the area's corner (100, 50).
        Assert.Equal((100, 50), LauncherPlacement.Center(100, 50, 300, 200, 400, 300));
    }
}
