using System.Diagnostics.CodeAnalysis;

namespace Settlings.Transport.Linking;

/// <summary>Six characters somebody can read off a screen and type, and that lead to the address
/// the host is playing on. The alphabet leaves out the letters that become digits (O, I, L) and
/// the digits that become letters.</summary>
public static class JoinCode
{
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int Length = 6;

    public static bool TryParse(string text, out string code)
    {
        // Spaces and dashes are ignored, so "abc-def" and "ABC DEF" both parse; anything else
        // outside the alphabet fails.
        code = "";
        if (text is null) return false;
        Span<char> characters = stackalloc char[Length];
        int count = 0;
        foreach (char raw in text)
        {
            if (raw is ' ' or '-') continue;
            char letter = char.ToUpperInvariant(raw);
            // A seventh usable character fails at once instead of being cut off.
            if (count == Length || !Alphabet.Contains(letter)) return false;
            characters[count++] = letter;
        }
        if (count != Length) return false;
        code = new string(characters);
        return true;
    }
}
