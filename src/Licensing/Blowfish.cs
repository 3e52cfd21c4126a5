/*
 * Declares a keyed two-way byte transform contract and three plain data structs for time-stamped
 * numeric readings and slope entries; none of these types holds logic or refers to another of
 * them.
 */
using System;
namespace Licensing
{
	public interface IByteTransform
	{
		bool Available
		{
			get;
		}
		/// <summary>
		/// The key is passed with every Encode and Decode call, so an implementation need not keep
		/// key state between calls.
		/// </summary>
		byte[] Encode(byte[] data, byte[] key);
		byte[] Decode(byte[] data, byte[] key);
	}
    public struct TimeSample
    {
        public DateTime Timestamp;
        public double Primary;
        public double Secondary;
        public double Tertiary;
        public double Quaternary;
        public double Quinary;
    }
    public struct SlopeRecord
    {
        public int Index;
        public DateTime Stamp;
        public double Primary;
        public double Secondary;
        public double Tertiary;
        public double Quaternary;
        public double Quinary;
        public double Senary;
        public bool IsFlagged;
        public bool IsActive;
        public double Weight;
        /// <summary>
        /// SlopeRecord's Slope uses the ScSlope from the Legacy namespace while SlopeWindow's uses
        /// VelneFenLib.ScSlope, so the two fields have different types.
        /// </summary>
        public VelneFenLib.Legacy.ScSlope Slope;
    }
    public struct SlopeWindow
    {
        public int Index;
        /// <summary>
        /// A window carries StartStamp and EndStamp where a record carries one Stamp; all other
        /// fields match by name.
        /// </summary>
        public DateTime StartStamp;
        public DateTime EndStamp;
        public double Primary;
        public double Secondary;
        public double Tertiary;
        public double Quaternary;
        public double Quinary;
        public double Senary;
        public bool IsFlagged;
        public bool IsActive;
        public double Weight;
        public VelneFenLib.ScSlope Slope;
    }
}
