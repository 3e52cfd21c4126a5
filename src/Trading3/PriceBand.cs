namespace Trading3
{
	/// <summary>Precios de apertura, maximo, minimo y cierre.</summary>
	public sealed class PriceBand
	{
		/// <summary>
		/// Plain container with no checks on the order of values.
		/// </summary>
		public double Open;
		public double High;
		public double Low;
		public double Close;
	}
}
