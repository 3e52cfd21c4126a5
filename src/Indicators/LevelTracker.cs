using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    /// <summary>
    /// Motor del Mapa Z2. La librería solo decide estados internos de las zonas; no dibuja cajas ni marcadores.
    /// </summary>
    public sealed class LevelTracker
    {
        /// <summary>
        /// Tolerance in price units, used both for merging nearby zones and as the multiplier for
        /// every ATR-style factor in Evaluate.
        /// </summary>
        public double PriceTolerance = 0.25;
        public readonly Dictionary<string, RiskParameters> Configs = new Dictionary<string, RiskParameters>();
        public readonly List<ZoneSignal> Zones = new List<ZoneSignal>();
        private long nextId;
        /// <summary>
        /// A null key falls back to the same default key in both the lookup and the insert, so
        /// repeated calls share one profile.
        /// </summary>
        public RiskParameters ConfigFor(string key) //Devuelve el perfil del activo; si no existe, se crea con valores por defecto.
        {
            RiskParameters config;
            if (!Configs.TryGetValue(key ?? StringResources.B(), out config))
            {
                config = new RiskParameters();
                Configs[key ?? StringResources.B()] = config;
            }
            return config;
        }
        public void Clear() //Limpia todas las zonas registradas.
        {
            Zones.Clear();
        }
        /// <summary>
        /// Only the first live zone of the same key that overlaps within tolerance is updated; its
        /// direction is not compared, and a new zone is created only when none matches.
        /// </summary>
        public ZoneSignal Record(string key, int direction, double low, double high, DateTime time, double strength, double midpoint, string reason) // Las zonas cercanas del mismo activo se fusionan para no duplicar marcadores.
        {
            ZoneSignal created;

            foreach (ZoneSignal zone in Zones)
            {
                // Example with tolerance 0.25: a zone at 100–102 and a new range 102.2–103 overlap,
                // because 102.2 <= 102.25, so they merge into 100–103.
                if (!zone.Live || zone.Timeframe != key || high < zone.Bottom - PriceTolerance || low > zone.Top + PriceTolerance) //Solo fusiona zonas vivas y cercanas del mismo activo. El solape parcial se integra.
                    continue;
                // When both edges are identical the box and Version stay unchanged, but strength,
                // midpoint, expiry and reason are still refreshed.
                if (Math.Abs(zone.Bottom - low) > 1e-9 || Math.Abs(zone.Top - high) > 1e-9)
                {
                    zone.Version++; //Se cuentan combinaciones no idénticas de zonas cercanas.
                    zone.Bottom = Math.Min(zone.Bottom, low); //La caja resultante abarca la combinación detectada.
                    zone.Top = Math.Max(zone.Top, high);
                }
                zone.Strength = strength; //Los valores y la caducidad se actualizan con la combinación más reciente.
                zone.Midpoint = midpoint;
                // Each merge pushes expiry forward, so a zone that keeps being re-recorded does
                // not expire.
                zone.Expires = time.AddMinutes(ConfigFor(key).CooldownMinutes);
                zone.Reason = reason ?? StringResources.B();
                return zone;
            }

            // The id is incremented before use, so the first zone gets suffix 1.
            nextId++;
            this.Zones.Add(created = new ZoneSignal //El id nunca se reutiliza dentro de esta ejecución, incluso después de una depuración.
            {
                Symbol = StringResources.alf() + time.ToString(StringResources.bUB(), TradeReasons.InvariantFormat) + StringResources.Ba() + nextId,
                Timeframe = key,
                Sequence = direction,
                Bottom = low,
                Top = high,
                Created = time,
                Expires = time.AddMinutes(ConfigFor(key).CooldownMinutes),
                Strength = strength,
                Midpoint = midpoint,
                Reason = reason ?? StringResources.B()
            });
            // The limit is checked only after adding, so the new zone is always counted and, being
            // last, survives the trim.
            if (Zones.Count > 400) //Protección de memoria/rendimiento: como máximo 400 zonas.
            {
                Zones.RemoveAll(zone => !zone.Live); //Primero se retiran las zonas que ya no están vivas.
            }
            if (Zones.Count > 400)
                Zones.RemoveRange(0, Zones.Count - 400); //Si siguen siendo demasiadas, preserva las más recientes.
            return created;
        }
        /// <summary>
        /// The checks run in a fixed priority order: expiry, then sweep recovery, then acceptance,
        /// then rejection, then contact. The first state reached on a bar skips the rest for that
        /// zone.
        /// </summary>
        public void Evaluate(DateTime time, double open, double high, double low, double close) // Evalúa interacción con respuesta: contacto, barrida con recuperación, rechazo o aceptación fuera.
        {
            foreach (ZoneSignal zone in Zones)
            {
                if (!zone.Live)
                    continue;
                // Expiry is checked before anything else, so an expired zone never reacts on its
                // final bar.
                if (time >= zone.Expires)
                {
                    zone.State = ScZ2State.CADUCADA;
                    zone.Source = StringResources.bUb();
                    continue;
                }
                // The creation bar and earlier bars cannot interact with the zone.
                if (time <= zone.Created)
                    continue;

                RiskParameters config = ConfigFor(zone.Timeframe);
                double tolerance = PriceTolerance, margin = config.StopAtr * tolerance, bandLow = zone.Bottom - margin, bandHigh = zone.Top + margin;
                // The side is set once, before the first contact: 1 means the close was above the
                // high edge, -1 below the low edge, and 0 inside, which blocks sweeps, acceptance
                // and rejection.
                if (!zone.IsConfirmed && zone.TouchCount == 0)
                    zone.TouchCount = close > zone.Top ? 1 : close < zone.Bottom ? -1 : 0;
                bool touched = high >= bandLow && low <= bandHigh; //El contacto incluye un margen configurable alrededor de la zona.
                if (touched)
                {
                    zone.Updated = time; //El último contacto actualiza la marca de tiempo de la zona.
                    if (!zone.IsConfirmed)
                    {
                        zone.IsConfirmed = true;
                        // The count of bars since the first contact starts here and rises by one
                        // on every later bar, including this one, so the contact bar reads 1.
                        zone.lastIndex = 0;
                    }
                }
                if (zone.lastIndex >= 0)
                    zone.lastIndex++;
                if (zone.anchorIndex < 0)
                {
                    // A sweep goes against the recorded side. Price that started below must exceed
                    // the high edge by TargetAtr times tolerance, which marks an upward sweep with
                    // BarsAlive 1.
                    if (high >= zone.Top + config.TargetAtr * tolerance && zone.TouchCount < 0) //La barrida exige superar el borde contrario por un margen configurable.
                    {
                        zone.BarsAlive = 1;
                        zone.anchorIndex = 0;
                    }
                    else if (low <= zone.Bottom - config.TargetAtr * tolerance && zone.TouchCount > 0)
                    {
                        zone.BarsAlive = -1;
                        zone.anchorIndex = 0;
                    }
                }

                if (zone.anchorIndex >= 0)
                {
                    // Recovery is tested on the sweep bar itself too, so a sweep and a close back
                    // inside on one bar give BARRIDA_RECUPERADA at once.
                    bool recovered = zone.BarsAlive > 0 ? close <= zone.Top : close >= zone.Bottom;
                    if (recovered)
                    {
                        zone.State = ScZ2State.BARRIDA_RECUPERADA;
                        zone.Updated = time;
                        zone.anchorIndex = -1;
                        continue;
                    }
                    // The window counts the sweep bar. After more than EntryConfirmBars bars
                    // without recovery the sweep is dropped, and a new sweep can then be detected.
                    if (++zone.anchorIndex > config.EntryConfirmBars) //La recuperación debe producirse poco después de la barrida; si tarda demasiado, la interacción se considera vencida.
                        zone.anchorIndex = -1;
                }

                // Acceptance thresholds use TrailAtr times tolerance beyond the edge opposite to
                // the starting side.
                bool acceptedAbove = close >= zone.Top + config.TrailAtr * tolerance, acceptedBelow = close <= zone.Bottom - config.TrailAtr * tolerance;
                if (acceptedAbove && zone.TouchCount < 0 || acceptedBelow && zone.TouchCount > 0) //La aceptación debe ser consecutiva del lado contrario; cualquier otro cierre reinicia el conteo.
                    zone.MaxBars++;
                else
                    zone.MaxBars = 0;
                // Math.Max keeps at least one accepting close required even when ExitBars is zero
                // or negative.
                if (zone.MaxBars >= Math.Max(1, config.ExitBars)) //Aceptación fuera tiene prioridad sobre el rechazo y el contacto.
                {
                    zone.State = ScZ2State.ACEPTACION_FUERA;
                    zone.Source = StringResources.bUC() + zone.MaxBars + StringResources.bUc();
                    zone.Updated = time;
                    continue;
                }

                // Rejection is valid only within MaxTrades bars of the first contact, counted as
                // described above.
                if (zone.IsConfirmed && zone.lastIndex <= config.MaxTrades && zone.TouchCount != 0)
                {
                    bool rejected = zone.TouchCount > 0 ? close >= zone.Top + config.MaxAtr * tolerance : close <= zone.Bottom - config.MaxAtr * tolerance; //El rechazo exige cierre mínimo contrario poco después del contacto.
                    if (rejected)
                    {
                        zone.State = ScZ2State.RECHAZO;
                        zone.Updated = time;
                        continue;
                    }
                }
                if (touched && zone.State == ScZ2State.NUEVO) //Una zona nueva que recibe contacto pasa a CONTACTO.
                    zone.State = ScZ2State.CONTACTO;
            }
        }
        /// <summary>
        /// Clones are returned, so a later Evaluate does not change a snapshot already taken.
        /// </summary>
        public List<ZoneSignal> SnapshotSince(DateTime time) //El snapshot copia las zonas vivas creadas hasta la fecha indicada.
        {
            List<ZoneSignal> snapshot = new List<ZoneSignal>();
            foreach (ZoneSignal zone in Zones)
                if (zone.Created <= time && zone.Live)
                    snapshot.Add(zone.Clone());
            return snapshot;
        }
    }
}
