/*
 * Describes a price zone, its kind, side, bounds, touch and test counts, and state, and turns it
 * into display text and a relevance score. Relevance is Strength plus Recency, minus 15 per break,
 * minus another 15 when the state is Debilitada, then clamped to 0..100. For example, Strength 60,
 * Recency 30 and 2 breaks give 60, or 45 if Debilitada.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelneFenLib;
namespace Licensing {public sealed class ZoneRecord {public int Relevance{get{int value=this.Strength+this.Recency-this.Breaks*15-(State==ScZoneState.Debilitada?15:0);return Math.Max(0,Math.Min(100,value));}}
/// <summary>
/// Kinds that match no case fall through to a label chosen by the sign of Direction, where zero
/// counts with the positive side.
/// </summary>
public string TypeLabel(){switch(Kind){case ScZoneType.ObAlcista:return Resources.StringResources.ds();case ScZoneType.ObBajista:return Resources.StringResources.dT();case ScZoneType.Demanda:return Resources.StringResources.cb();case ScZoneType.Oferta:return Resources.StringResources.cC();case ScZoneType.AltoVolumen:return Resources.StringResources.cc();case ScZoneType.Rechazo:return Resources.StringResources.cD();}if(Direction>=0)return Resources.StringResources.cd();return Resources.StringResources.cE();}
/// <summary>
/// Kinds that match no case share one generic description, whatever their Direction.
/// </summary>
public string TypeDescription(){switch(Kind){case ScZoneType.ObAlcista:return Resources.StringResources.ce();case ScZoneType.ObBajista:return Resources.StringResources.cF();case ScZoneType.Demanda:return Resources.StringResources.cf();case ScZoneType.Oferta:return Resources.StringResources.cG();case ScZoneType.AltoVolumen:return Resources.StringResources.cg();case ScZoneType.Rechazo:return Resources.StringResources.cH();}return Resources.StringResources.ch();}
/// <summary>
/// Static, so callers can label a state without a record; any state not listed gets the fallback
/// text.
/// </summary>
public static string StateLabel(ScZoneState value){switch(value){case ScZoneState.Activa:return Resources.StringResources.cI();case ScZoneState.Testeada:return Resources.StringResources.ci();case ScZoneState.Debilitada:return Resources.StringResources.cJ();}return Resources.StringResources.cj();}
/// <summary>
/// Strength, Recency, Breaks and State feed Relevance. The other fields are plain data set by
/// whoever builds the record.
/// </summary>
public int Index;public ScZoneType Kind;public int Direction;public double Low;public double High;public int Touches;public DateTime CreatedAt;public int Strength;public int Breaks;public ScZoneState State;public bool Confirmed;public bool Mitigated;public int Tests;public int Retests;public double Width;public int Recency;public List<string> Notes=new List<string>();public string Description=Resources.StringResources.B();}}
