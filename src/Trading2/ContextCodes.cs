/*
 * Maps a TradeSetup to the setup code under which its signal is annotated in the context trace,
 * and lists the codes that trace knows. GetContextCode first looks at the setup's Timeframe text.
 * That text can pass through unchanged, be renamed, or be folded into one shared code. Only when
 * no Timeframe rule matches does it fall back to a code chosen by SetupKind. SignalEngine2 calls
 * it once per evaluated signal and uses the result as the key for the capa lookup, the entry
 * policy and the per-code log and result tables.
 */
using System;
using Resources;
using VelneFenLib;
using Trading3;

namespace Trading2
{
    /// <summary>
    /// Código de setup con el que se anota cada señal en la traza de contexto.
    /// </summary>
    public static class ContextCodes
    {
        /// <summary>Identificador del formato de traza.</summary>
        public const string ProtocolVersion = "CTXS 1.0";

        /// <summary>Id de setup al que corresponde un registro de anotación.</summary>
        public static string GetContextCode(TradeSetup setup)
        {
            // A null setup returns asZ(), the same value returned for kinds outside every range
            // below and the last entry of KnownCodes.
            if (setup == null)
            {
                return StringResources.asZ();
            }
            // A null Timeframe is replaced with B() so that every comparison below runs on a
            // non-null string.
            string code = setup.Timeframe ?? StringResources.B();
            // Timeframe text that starts with aoY() is treated as a finished code and returned
            // unchanged.
            if (code.StartsWith(StringResources.aoY()))
            {
                return code;
            }
            // Each exact Timeframe match maps to a fixed code, and for aVv() and aVW() the code is
            // the Timeframe text itself. All of these checks run before the P5 check and the
            // SetupKind switch, so a Timeframe match wins over the setup kind.
            if (code == StringResources.aoQ())
            {
                return StringResources.UN();
            }
            if (code == StringResources.amh())
            {
                return StringResources.Um();
            }
            if (code == StringResources.aPc())
            {
                return StringResources.aop();
            }
            if (code == StringResources.aPD())
            {
                return StringResources.Un();
            }
            if (code == StringResources.aVv())
            {
                return StringResources.aVv();
            }
            if (code == StringResources.aVW())
            {
                return StringResources.aVW();
            }
            if (code == StringResources.bqr())
            {
                return StringResources.bSK();
            }
            // Any code that P5Session.IsP5Code accepts collapses into the single code aPK(),
            // whatever the setup kind.
            if (P5Session.IsP5Code(code))
            {
                return StringResources.aPK();
            }
            // Reached only when the Timeframe matched none of the rules above. Each named kind
            // maps one to one to a fixed code.
            switch (setup.SetupKind)
            {
            case MpSetupKind.OsE1:
                return StringResources.Nz();
            case MpSetupKind.OsE2:
                return StringResources.nA();
            case MpSetupKind.OsE3A:
                return StringResources.na();
            case MpSetupKind.Apertura:
                return StringResources.aAY();
            case MpSetupKind.Apertura5:
                return StringResources.azb();
            case MpSetupKind.RupturaEstructural:
                return StringResources.azI();
            case MpSetupKind.RupturaTren:
                return StringResources.azi();
            case MpSetupKind.ReaccionVwap:
                return StringResources.azJ();
            case MpSetupKind.ReaccionPoc:
                return StringResources.azj();
            case MpSetupKind.ReaccionZona:
                return StringResources.azK();
            case MpSetupKind.Reversion:
                return StringResources.Nw();
            case MpSetupKind.S11:
                return StringResources.NX();
            case MpSetupKind.S12:
                return StringResources.Nx();
            case MpSetupKind.S11V2:
                return StringResources.azH();
            case MpSetupKind.S12V2:
                return StringResources.azh();
            default:
            {
                // Other kinds are numbered from their enum value minus one. Values 2 to 9 give
                // nB() followed by 1 to 8, values 10 to 16 give NV() followed by 1 to 7, and
                // anything else gives asZ(). Example: a kind with value 12 gives index 11, which
                // falls in the second range and yields NV() followed by 3.
                int index = (int)setup.SetupKind - 1;
                if (index >= 1 && index <= 8)
                {
                    return StringResources.nB() + index;
                }
                if (index >= 9 && index <= 15)
                {
                    return StringResources.NV() + (index - 8);
                }
                return StringResources.asZ();
            }
            }
        }

        /// <summary>Códigos de setup conocidos por la traza.</summary>
        public static readonly string[] KnownCodes = new string[]
        {
            StringResources.Nz(), StringResources.nA(), StringResources.na(), StringResources.aAY(), StringResources.azb(),
            StringResources.Uk(), StringResources.azC(), StringResources.azc(), StringResources.Ul(), StringResources.UM(),
            StringResources.azD(), StringResources.azd(), StringResources.azE(), StringResources.aze(), StringResources.azF(),
            StringResources.azf(), StringResources.UL(), StringResources.azG(), StringResources.azg(),
            StringResources.sN(), StringResources.aop(), StringResources.NX(), StringResources.Nx(),
            StringResources.azH(), StringResources.azh(), StringResources.azI(), StringResources.azi(), StringResources.azJ(), StringResources.azj(),
            StringResources.azK(), StringResources.Nw(), StringResources.UN(), StringResources.Um(), StringResources.Un(),
            StringResources.aVv(), StringResources.aVW(), StringResources.aPK(), StringResources.asZ()
        };
    }
}
