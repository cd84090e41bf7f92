/*
 * Encrypts or decrypts a buffer by XORing it with a ChaCha20 keystream. Xor walks the data in
 * 64-byte chunks and calls Block once per chunk, with a counter that starts at 0 and rises by one
 * each time. Block builds a 16-word state from the key, counter and nonce, then mixes it with QR.
 * SelfTest checks Block on its own against a known block at counter 1.
 */
using System;

namespace LannoNo.Launcher;

/// <summary>
/// ChaCha20 puro (RFC 7539 block function).
/// </summary>
internal static class ChaCha20
{
    /// <summary>
    /// Left-rotates a 32-bit word. Here c is only ever 16, 12, 8 or 7, so the right shift stays
    /// below 32.
    /// </summary>
    private static uint Rotl(uint v, int c) => (v << c) | (v >> (32 - c));

    private static void QR(uint[] x, int a, int b, int c, int d)
    {
        x[a] += x[b]; x[d] ^= x[a]; x[d] = Rotl(x[d], 16);
        x[c] += x[d]; x[b] ^= x[c]; x[b] = Rotl(x[b], 12);
        x[a] += x[b]; x[d] ^= x[a]; x[d] = Rotl(x[d], 8);
        x[c] += x[d]; x[b] ^= x[c]; x[b] = Rotl(x[b], 7);
    }

    /// <summary>
    /// Writes one 64-byte block into outBlock. key32 must hold at least 32 bytes, and nonce12 at
    /// least 12.
    /// </summary>
    private static void Block(byte[] key32, uint counter, byte[] nonce12, byte[] outBlock)
    {
        var init = new uint[16];
        init[0] = 0x61707865; init[1] = 0x3320646e; init[2] = 0x79622d32; init[3] = 0x6b206574;
        for (int i = 0; i < 8; i++) init[4 + i] = BitConverter.ToUInt32(key32, i * 4);
        init[12] = counter;
        init[13] = BitConverter.ToUInt32(nonce12, 0);
        init[14] = BitConverter.ToUInt32(nonce12, 4);
        init[15] = BitConverter.ToUInt32(nonce12, 8);

        // Only the copy is mixed, so that each original word can be added back afterwards.
        var x = (uint[])init.Clone();
        // Each pass does four column and four diagonal quarter-rounds, so the ten passes make
        // twenty rounds.
        for (int i = 0; i < 10; i++)
        {
            QR(x, 0, 4, 8, 12); QR(x, 1, 5, 9, 13); QR(x, 2, 6, 10, 14); QR(x, 3, 7, 11, 15);
            QR(x, 0, 5, 10, 15); QR(x, 1, 6, 11, 12); QR(x, 2, 7, 8, 13); QR(x, 3, 4, 9, 14);
        }
        for (int i = 0; i < 16; i++)
        {
            // The addition wraps modulo 2^32, and each word is stored low byte first.
            uint v = x[i] + init[i];
            outBlock[i * 4] = (byte)v; outBlock[i * 4 + 1] = (byte)(v >> 8);
            outBlock[i * 4 + 2] = (byte)(v >> 16); outBlock[i * 4 + 3] = (byte)(v >> 24);
        }
    }

    /// <summary>XOR do buffer com o keystream ChaCha20 (stream a partir do counter 0).</summary>
    public static byte[] Xor(byte[] key32, byte[] nonce12, byte[] data)
    {
        var outB = new byte[data.Length];
        var ks = new byte[64];
        uint ctr = 0;
        // For example, 150 bytes use counters 0, 1 and 2, and the last block supplies only 22
        // keystream bytes.
        for (int i = 0; i < data.Length; i += 64)
        {
            Block(key32, ctr++, nonce12, ks);
            int n = Math.Min(64, data.Length - i);
            for (int j = 0; j < n; j++) outB[i + j] = (byte)(data[i + j] ^ ks[j]);
        }
        return outB;
    }

    /// <summary>Teste do core com o RFC 7539 2.3.2 (256-bit key 00..1f, nonce ..4a, counter=1).</summary>
    public static bool SelfTest()
    {
        var key = new byte[32];
        for (int i = 0; i < 32; i++) key[i] = (byte)i;
        var nonce = new byte[] { 0, 0, 0, 9, 0, 0, 0, 74, 0, 0, 0, 0 };
        var blk = new byte[64];
        // Xor começa no counter 0, então o bloco do RFC (counter=1) é gerado direto por Block.
        Block(key, 1, nonce, blk);
        var exp = Convert.FromHexString(
            "10f1e7e4d13b5915500fdd1fa32071c4c7d1f4c733c068030422aa9ac3d46c4ed2" +
            "826446079faa0914c2d705d98b02a2b5129cd1de164eb9cbd083e8a2503c4e");
        for (int i = 0; i < 64; i++) if (blk[i] != exp[i]) return false;
        return true;
    }
}
