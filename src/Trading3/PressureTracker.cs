using System;
using System.Collections.Generic;
using System.Linq;
using Licensing;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// Sigue la presion del precio alrededor de un nivel de referencia: detecta cuando la
    /// columna toca la zona del nivel, cuando el precio se aleja a favor (entrada) o en contra
    /// (salida) y cuando el cierre alterna de lado sin rumbo (mercado picado).
    /// </summary>
    public sealed class PressureTracker
    {
        /// <summary>Semiancho de la zona del nivel, en multiplos del rango.</summary>
        public double ZoneFactor = 0.15;
        /// <summary>Distancia en contra, en multiplos del rango, que cuenta como retirada.</summary>
        public double RetreatFactor = 0.20;
        /// <summary>Distancia a favor, en multiplos del rango, que dispara la presion.</summary>
        public double EntryFactor = 0.30;
        /// <summary>Pendiente del nivel por debajo de la cual puede declararse mercado picado.</summary>
        public double ChopThreshold = 0.05;
        /// <summary>Columnas en la zona a partir de las cuales se avisa de espera prolongada.</summary>
        public int ConfirmBars = 5;
        /// <summary>Columnas seguidas de retirada que cierran la zona con salida.</summary>
        public int ExitBars = 2;
        /// <summary>Ventana de columnas recientes para contar cambios de lado.</summary>
        public int HistoryLength = 20;
        /// <summary>Cambios de lado minimos en la ventana para tener el mercado por picado.</summary>
        public int MinChoppyCount = 3;

        /// <summary>
        /// 0/1 flags, one per bar, marking whether the close changed side of the level; capped at
        /// HistoryLength entries.
        /// </summary>
        private readonly List<int> sideChanges = new List<int>();

        /// <summary>Estado actual.</summary>
        public string StatusText = Resources.StringResources.B();
        /// <summary>Texto del ultimo cambio de estado en esta columna.</summary>
        public string LastStatusText = Resources.StringResources.B();
        /// <summary>Fuerza de la presion dominante.</summary>
        public string StrengthText = Resources.StringResources.B();
        /// <summary>La columna toca la zona del nivel.</summary>
        public bool IsTouchingZone;
        /// <summary>El cierre alterna de lado del nivel con frecuencia.</summary>
        public bool IsChoppy;
        /// <summary>Sentido de la salida detectada en esta columna, o 0.</summary>
        public int ExitSide;
        /// <summary>Sentido de la presion detectada en esta columna, o 0.</summary>
        public int EntrySide;

        private bool inZone;
        private int barsInZone;
        private int zoneSide;
        private int counterBars;
        private int lastSide;

        /// <param name="bar">Columna actual.</param>
        /// <param name="level">Precio del nivel de referencia.</param>
        /// <param name="active">Hay nivel vigente.</param>
        /// <param name="range">Rango de referencia.</param>
        public void Track(SlopeWindow bar, double level, bool active, double range) { TrackPressure(bar, level, active, range, 0, 0); }

        /// <param name="bar">Columna actual.</param>
        /// <param name="level">Precio del nivel de referencia.</param>
        /// <param name="active">Hay nivel vigente.</param>
        /// <param name="range">Rango de referencia.</param>
        /// <param name="levelSlope">Pendiente del nivel.</param>
        /// <param name="momentum">Impulso del precio; la presion exige que no vaya claramente en contra.</param>
        public void TrackPressure(SlopeWindow bar, double level, bool active, double range, double levelSlope, double momentum)
        {
			// Per-bar outputs are cleared first, so each one reflects this bar only.
			LastStatusText = Resources.StringResources.B(); IsTouchingZone = false; ExitSide = 0; EntrySide = 0; StrengthText = Resources.StringResources.B();
			if (!active || double.IsNaN(range) || range <= 0) { StatusText = Resources.StringResources.B(); inZone = false; IsChoppy = false; return; }
            double zone = this.ZoneFactor * range; // semiancho de la zona del nivel
            double offset = bar.Quaternary - level;
            // A close exactly on the level keeps the previous side, so it never counts as a
            // change.
            int side = offset > 0 ? 1 : offset < 0 ? -1 : lastSide;
            sideChanges.Add(side == lastSide || lastSide == 0 ? 0 : 1); // el arranque no alterna
            if (sideChanges.Count > HistoryLength) sideChanges.RemoveAt(0);
            lastSide = side;
            int changes = 0;
            foreach (int change in sideChanges) changes += change;
            IsChoppy = Math.Abs(levelSlope) < ChopThreshold && changes >= MinChoppyCount; // nivel plano y cierre alternando de lado
            // Choppy state drops any zone tracking and returns early, but still reports the zone
            // touch.
            if (IsChoppy) { StatusText = Resources.StringResources.Jo() + changes + Resources.StringResources.JP(); inZone = false; IsTouchingZone = bar.Tertiary <= level + zone && bar.Secondary >= level - zone; return; }
            bool touching = bar.Tertiary <= level + zone && bar.Secondary >= level - zone; // la columna alcanza la zona del nivel
            if (!inZone)
            {
                // zoneSide comes from the open of the first touching bar; an open exactly on the
                // level counts as above.
                if (touching) { inZone = true; barsInZone = 0; counterBars = 0; zoneSide = bar.Primary >= level ? 1 : -1; StatusText = Resources.StringResources.Jp(); LastStatusText = Resources.StringResources.IR(); IsTouchingZone = true; }
                else StatusText = offset > 0 ? Resources.StringResources.El() : Resources.StringResources.EM();
                return;
            }
            barsInZone++;
            // Retreat is measured against zoneSide; e.g. zoneSide 1, range 10: a close 2 or more
            // below the level counts. A single bar that fails resets the count.
            if (offset * -zoneSide >= RetreatFactor * range) counterBars++; else counterBars = 0; // retirada sostenida contra el lado de entrada en la zona
            if (counterBars >= ExitBars) { ExitSide = -zoneSide; StatusText = zoneSide > 0 ? Resources.StringResources.Jq() : Resources.StringResources.JQ(); LastStatusText = StatusText; inZone = false; return; }
            double bodyScore; double distanceScore; double momentumScore; double slopeBonus;
            // Momentum may run against zoneSide only down to -0.1.
            if (offset * zoneSide >= EntryFactor * range && momentum * zoneSide > -0.1)
            {
                double barRange = Math.Max(1e-9, bar.Secondary - bar.Tertiary);
                bodyScore = Math.Abs(bar.Quaternary - bar.Primary) / barRange;
                distanceScore = Math.Min(1.0, offset * zoneSide / range); // 1 a un rango de distancia
                momentumScore = Math.Max(0.0, Math.Min(1.0, momentum * zoneSide * 2.0));
                slopeBonus = levelSlope * zoneSide > 0 ? 0.15 : 0; // pendiente del nivel a favor del lado de entrada
                // Score = 0.4 distance + 0.25 body + 0.2 momentum + slope bonus; 0.6 and 0.4 split
                // it into three grades.
                StrengthText = (distanceScore * 0.4 + bodyScore * 0.25 + momentumScore * 0.2 + slopeBonus) >= 0.6 ? Resources.StringResources.bR() : (distanceScore * 0.4 + bodyScore * 0.25 + momentumScore * 0.2 + slopeBonus) >= 0.4 ? Resources.StringResources.JR() : Resources.StringResources.bs();
                EntrySide = zoneSide;
                StatusText = (zoneSide > 0 ? Resources.StringResources.JS() : Resources.StringResources.Jr()) + Resources.StringResources.Js() + StrengthText.ToLowerInvariant();
                LastStatusText = StatusText;
                inZone = false; return;
            }
            // The prolonged-wait notice is issued once, when barsInZone equals ConfirmBars; after
            // 20 bars the zone is dropped.
            if (barsInZone >= ConfirmBars) { StatusText = Resources.StringResources.JT(); IsTouchingZone = true; if (barsInZone == ConfirmBars) LastStatusText = StatusText; if (barsInZone > 20) inZone = false; return; }
            IsTouchingZone = true;
            StatusText = Resources.StringResources.Jp();
        }
    }
}
