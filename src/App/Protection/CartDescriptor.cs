/*
 * Holds the display data for one cart: its MpCartState, a signed direction, an active flag, text
 * fields, price levels and a creation time. It also maps each state to a short Spanish word and
 * derives a direction name from the sign of Direction.
 */
using VelneFenLib;

namespace App.Protection
{
    /// <summary>
    /// Descripción de una carta MicroProfile: estado, dirección, textos y niveles.
    /// </summary>
    public sealed class CartDescriptor
    {
        public MpCartState CurrentState;
        public int Direction = 0;
        public bool IsActive = false;

        /// <summary>
        /// Any state not listed, including values outside the named ones, falls to the default
        /// text.
        /// </summary>
        public static string DescribeCartState(MpCartState state)
        {
            switch (state)
            {
                case MpCartState.Bloqueada:
                    return "restrictiva";
                case MpCartState.Confirmada:
                    return "firme";
                case MpCartState.Formandose:
                    return "formando";
                case MpCartState.Vigilando:
                    return "observación";
                case MpCartState.Inactiva:
                    return "sin señal";
                default:
                    return "inestable";
            }
        }

        public string DirName
        {
            get
            {
                // Only the sign counts: 3 gives Alcista, -1 gives Bajista and 0 gives an empty
                // string.
                return Direction > 0 ? "Alcista" : (Direction < 0 ? "Bajista" : "");
            }
        }

        public string NameLabel = "";
        public string Title = "";
        public string Subtitle = "";
        public string Comment = "";
        /// <summary>
        /// The prices start as NaN and CreatedAt as MinValue until a caller assigns them.
        /// </summary>
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public double TargetPrice = double.NaN;
        public System.DateTime CreatedAt = System.DateTime.MinValue;
    }
}
