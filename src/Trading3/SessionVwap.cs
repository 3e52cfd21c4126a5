using System;
using System.Collections.Generic;
using Licensing;

namespace Trading3
{
	/// <summary>VWAP de sesion con su desviacion tipica y su pendiente reciente.</summary>
	public sealed class SessionVwap
	{
		/// <summary>Sesion continua: cada sesion empieza a la hora ExtendedClose.</summary>
		public bool IsAfterHours;

		private double barSum;
		private double barWeight;
		/// <summary>
		/// Volume-weighted sums of price and price squared give variance = E[p²] - VWAP². Max(0,
		/// ...) absorbs rounding below zero.
		/// </summary>
		private double barSquareSum;

		private double tickSum;
		private double tickWeight;
		private double tickSquareSum;

		/// <summary>
		/// Ticks replace bars only if the first tick came within 60 s of the session start, so the
		/// tick sum covers the whole session.
		/// </summary>
		private bool tickCoversSession;

		/// <summary>Desviacion tipica del precio respecto al VWAP.</summary>
		public double VwapStdDev;
		/// <summary>Inicio de la sesion regular.</summary>
		public TimeSpan SessionOpen = new TimeSpan(9, 30, 0);
		/// <summary>Final de la sesion regular.</summary>
		public TimeSpan SessionClose = new TimeSpan(16, 0, 0);
		/// <summary>Inicio de la sesion continua, en hora local.</summary>
		public TimeSpan ExtendedClose = new TimeSpan(18, 0, 0);
		/// <summary>Hay VWAP vigente.</summary>
		public bool IsValid;
		/// <summary>
		/// Lleva a la vez una sesion regular y una continua y publica la regular cuando esta vigente.
		/// </summary>
		public bool UsesSubSessions;
		/// <summary>La sesion regular estaba vigente en la ultima columna.</summary>
		public bool prevRegularValid;

		private readonly List<double> vwapHistory = new List<double>();
		/// <summary>VWAP de la sesion.</summary>
		public double Vwap = double.NaN;
		/// <summary>
		/// Origen del valor publicado.
		/// </summary>
		public string Description = Resources.StringResources.B();
		private readonly List<double> subSessionHistory = new List<double>();

		/// <summary>
		/// Acumula un tick en la sesion a la que pertenece.
		/// </summary>
		/// <param name="time">Marca temporal del tick.</param>
		/// <param name="price">Precio.</param>
		/// <param name="volume">Volumen.</param>
		public void AddTick(DateTime time, double price, double volume)
		{
			// In this mode the instance only delegates; its own accumulators stay unused.
			if (UsesSubSessions) { EnsureSubSessions(); regularSession.AddTick(time, price, volume); extendedSession.AddTick(time, price, volume); return; }
			bool inSession;
			DateTime session = SessionKey(time, out inSession);
			if (!inSession || volume <= 0) return;
			if (session != tickSession) { tickSession = session; tickSum = tickWeight = tickSquareSum = 0; tickCoversSession = (time - SessionStart(session)).TotalSeconds <= 60; }
			tickSum += price * volume; tickWeight += volume; tickSquareSum += price * price * volume;
		}

		/// <summary>Sesion a la que pertenece una marca temporal.</summary>
		/// <param name="time">Marca temporal.</param>
		/// <param name="inSession">Si la marca cae dentro del horario de la sesion.</param>
		private DateTime SessionKey(DateTime time, out bool inSession)
		{
			// Extended session runs from ExtendedClose to ExtendedClose of the next day; times at
			// or after it belong to the next date's key. Hour 17 is out of session.
			if (IsAfterHours) { inSession = !(time.Hour == 17); return time.TimeOfDay < ExtendedClose ? time.Date : time.Date.AddDays(1); }
			inSession = time.TimeOfDay >= SessionOpen && time.TimeOfDay < this.SessionClose;
			return time.Date;
		}

		/// <summary>Instante de inicio de una sesion.</summary>
		private DateTime SessionStart(DateTime session) { return IsAfterHours ? session.AddDays(-1) + ExtendedClose : session + SessionOpen; }

		/// <summary>
		/// Acumula una columna cerrada y actualiza el VWAP publicado.
		/// </summary>
		/// <param name="bar">Columna actual.</param>
		/// <param name="time">Marca temporal de cierre de la columna.</param>
		public void AddBar(SlopeWindow bar, DateTime time)
		{
			if (UsesSubSessions)
			{
				EnsureSubSessions();
				regularSession.AddBar(bar, time); extendedSession.AddBar(bar, time); var active = regularSession.IsValid ? regularSession : extendedSession;
				// Switching between regular and extended restarts the slope history, so the slope
				// never spans two VWAP series.
				if (prevRegularValid != regularSession.IsValid) subSessionHistory.Clear();
				prevRegularValid = regularSession.IsValid;
				IsValid = active.IsValid; Vwap = active.Vwap; VwapStdDev = active.VwapStdDev;
				Description = active.IsValid ? active.Description + (prevRegularValid ? Resources.StringResources.Jm() : Resources.StringResources.JM()) : Resources.StringResources.B();
				if (IsValid) { subSessionHistory.Add(Vwap); if (subSessionHistory.Count > 30) subSessionHistory.RemoveAt(0); }
				return;
			}
			// La columna se asigna a la sesion por el minuto anterior a su marca de cierre.
			bool inSession;
			// The timestamp marks the bar close, so a bar closing at SessionOpen belongs to the
			// period before it.
			DateTime closeTime = time.AddMinutes(-1), session = SessionKey(closeTime, out inSession);
			// Accumulators reset only on an in-session bar of a new session; out-of-session bars
			// keep the old values.
			if (session != barSession) { if (inSession) { barSession = session; barSum = barWeight = barSquareSum = 0; vwapHistory.Clear(); } }
			// In extended mode, validity carries through out-of-session bars; regular mode drops
			// it.
			if (!inSession) { IsValid = IsAfterHours ? IsValid : false; return; }
			double typical = (bar.Secondary + bar.Tertiary + bar.Quaternary) / 3.0;
			double volume = Math.Max(0, bar.Quinary);
			barSum += typical * volume; barWeight += volume; barSquareSum += typical * typical * volume;
			bool useTicks = tickCoversSession && tickSession == session && tickWeight > 0;

			if (useTicks)
			{
				Vwap = tickSum / tickWeight;
				VwapStdDev = Math.Sqrt(Math.Max(0, tickSquareSum / tickWeight - Vwap * Vwap));
				Description = Resources.StringResources.JN();
			}
			else if (barWeight > 0)
			{
				Vwap = barSum / barWeight;
				VwapStdDev = Math.Sqrt(Math.Max(0, barSquareSum / barWeight - Vwap * Vwap));
				Description = Resources.StringResources.Jn();
			}
			else { Vwap = typical; VwapStdDev = 0; Description = Resources.StringResources.JO(); }

			IsValid = true;
			vwapHistory.Add(Vwap);
			if (vwapHistory.Count > 30) vwapHistory.RemoveAt(0);
		}

		/// <summary>Pendiente del VWAP en las ultimas 5 columnas, en ticks.</summary>
		/// <param name="tickSize">Tamano del tick del instrumento.</param>
		public double GetSlope(double tickSize)
		{
			var history = UsesSubSessions ? subSessionHistory : vwapHistory;
			int count = history.Count;
			// Needs 6 values: change over 5 steps, in ticks. E.g. 100.00 to 100.50 at 0.25 tick =
			// 2.
			return count > 5 && tickSize > 0 ? (history[count - 1] - history[count - 6]) / tickSize : 0;
		}

		private DateTime barSession = DateTime.MinValue;
		private DateTime tickSession = DateTime.MinValue;
		private SessionVwap regularSession;
		private SessionVwap extendedSession;
		/// <summary>
		/// Sub-sessions copy the hours once, on first use; later changes to these fields do not
		/// reach them.
		/// </summary>
		private void EnsureSubSessions() { if (regularSession == null) { regularSession = new SessionVwap { IsAfterHours = false, SessionOpen = SessionOpen, SessionClose = this.SessionClose }; extendedSession = new SessionVwap { IsAfterHours = true, ExtendedClose = this.ExtendedClose }; } }
	}
}
