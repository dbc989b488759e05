/*
 * Names keyboard keys with fixed integer values, so a key converts to or from its number by cast.
 */
namespace ValteNo.CommonModule
{
    public enum EKey
    {
        Space = 32,
        Left = 37,
        Up = 38,
        Right = 39,
        Down = 40,
        /// <summary>
        /// The letters run without gaps from 65 to 90, so a letter's value is 64 plus its alphabet
        /// position; for Z that is 64 + 26 = 90.
        /// </summary>
        A = 65,
        B = 66,
        C = 67,
        D = 68,
        E = 69,
        F = 70,
        G = 71,
        H = 72,
        I = 73,
        J = 74,
        K = 75,
        L = 76,
        M = 77,
        N = 78,
        O = 79,
        P = 80,
        Q = 81,
        R = 82,
        S = 83,
        T = 84,
        U = 85,
        V = 86,
        W = 87,
        X = 88,
        Y = 89,
        Z = 90,
        /// <summary>
        /// F1 to F12 run without gaps from 112, so Fn equals 111 + n.
        /// </summary>
        F1 = 112,
        F2 = 113,
        F3 = 114,
        F4 = 115,
        F5 = 116,
        F6 = 117,
        F7 = 118,
        F8 = 119,
        F9 = 120,
        F10 = 121,
        F11 = 122,
        F12 = 123,
    }
}
