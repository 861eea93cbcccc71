/*
 * Reversibly scrambles a string one character at a time. Each code is shifted by +3 at even
 * positions and −3 at odd ones, then XORed with 7, and Decrypt undoes both steps in reverse order.
 * Unless the legacy formula is requested, Encrypt then writes every result that is not a digit or
 * a letter as a bracketed decimal code, which keeps the output printable.
 */
using System;

namespace MellaZa.LegacyDataEncryption
{
    public static class DataEncryption
    {
        public static string Encrypt(string src, bool UserLegacyFormula = false)
        {
            string retval = "";

            if (!string.IsNullOrEmpty(src))
            {
                int asc = 0;

                for (int i = 0; i < src.Length; i++)
                {
                    // Worked example: "AA" becomes "C9". At index 0, 65+3=68 and 68^7=67 ('C'); at
                    // index 1, 65−3=62 and 62^7=57 ('9').
                    asc = src.Substring(i, 1)[0];

                    if (i % 2 == 0)  //If i is an even number
                    {
                        asc += 3;
                    }
                    else  //i is an odd number
                    {
                        asc -= 3;
                    }
                    asc ^= 7;
                    retval += ((char)asc).ToString();
                }
                if (!UserLegacyFormula)
                {
                    string temp = retval;
                    retval = "";
                    for (int i = 0; i < temp.Length; i++)
                    {
                        string ch = string.Empty;
                        
                        int val = temp.Substring(i, 1)[0];
                        // Digits 48–57 and letters 65–90 and 97–122 pass through unchanged. Any
                        // other code, including the six symbols 91–96 caught by the second test,
                        // becomes "[n]"; for example, 36 gives "[36]".
                        if (val < 65 || val > 122)
                        {
                            if (val > 57 || val < 48)
                            {
                                ch = "[" + val.ToString() + "]";
                            }
                            else
                                ch = ((char)val).ToString();
                        }
                        else
                            ch = ((char)val).ToString();

                        if (ch.Length == 1)
                        {
                            if (val > 90 && val < 97)
                            {
                                ch = "[" + val.ToString() + "]";
                            }
                            else
                                ch = ((char)val).ToString();
                        }
                        retval += ch;
                    }
                }
            }

            return retval;
        }
        public static string Decrypt(string src)
        {
            string retval = "";

            if (!string.IsNullOrEmpty(src))
            {
                // Bracket codes are expanded first because the even/odd step below depends on each
                // character's position in the unescaped text.
                for (int i = 0; i <= 255; i++)
                {
                    src = src.Replace("[" + i.ToString() + "]", ((char)i).ToString());
                }

                int asc;
                for (int i = 0; i < src.Length; i++)
                {
                    asc = src.Substring(i, 1)[0];
                    
                    // XOR comes before the shift here, the reverse of the order in Encrypt, so
                    // "C9" maps back to "AA".
                    asc ^= 7;

                    if (i % 2 == 0)  //If i is an even number
                    {
                        asc -= 3;
                    }
                    else  //i is an odd number
                    {
                        asc += 3;
                    }
                    retval += ((char)asc).ToString();
                }
            }
            return retval;
        }
    }
}
