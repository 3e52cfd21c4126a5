/*
 * ParsePolicies turns a preset string into EntryPolicy objects keyed by setup name,
 * case-insensitively. Entries are separated by ';', and each one is read as NAME=MODE,REARM,TYPE
 * followed by optional flags. Problems are collected into one error text instead of stopping the
 * parse.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    /// <summary>Políticas preconfiguradas por setup y su lectura desde texto
    /// con el formato SETUP=MODO,REARME,TIPO[,opciones].</summary>
    public static class PolicyPresets
    {
        /// <summary>
        /// These strings are fed to ParsePolicies. Each entry sets rearm count 0 and type NO, so
        /// every preset policy ends up without rearm.
        /// </summary>
        public const string PresetFull = "S4=EXIGIR_ES,0,NO;IZE=EXIGIR_ES,0,NO;OS1=INFORMATIVO,0,NO;OSV_E1=INFORMATIVO,0,NO;OSV_E2=INFORMATIVO,0,NO;O5=INFORMATIVO,0,NO;P1=INFORMATIVO,0,NO;P4=INFORMATIVO,0,NO;P5=INFORMATIVO,0,NO;P5V=INFORMATIVO,0,NO;S7=INFORMATIVO,0,NO;S7P=INFORMATIVO,0,NO;LR1=INFORMATIVO,0,NO";
        public const string PresetCore = "S4=EXIGIR_ES,0,NO;IZE=EXIGIR_ES,0,NO";
        public const string PresetWithP1 = "S4=EXIGIR_ES,0,NO;IZE=EXIGIR_ES,0,NO;P1=INFORMATIVO,0,NO";
        public const string PresetOsv = "OS1=EXIGIR_ES,0,NO;OSV_E1=EXIGIR_ES,0,NO;OSV_E2=EXIGIR_ES,0,NO;O5=EXIGIR_ES,0,NO;S4=EXIGIR_ES,0,NO;P1=INFORMATIVO,0,NO;P4=INFORMATIVO,0,NO;P5=INFORMATIVO,0,NO;S7=INFORMATIVO,0,NO;IZE=INFORMATIVO,0,NO;LR1=INFORMATIVO,0,NO";
        public static Dictionary<string, EntryPolicy> ParsePolicies(string text, out string errors)
        {
            Dictionary<string, EntryPolicy> policies = new Dictionary<string, EntryPolicy>(StringComparer.OrdinalIgnoreCase);
            List<string> errorList = new List<string>();
            // Empty entries between separators are dropped, and a null text yields no policies.
            foreach (string entry in (text ?? StringResources.B()).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split stops at the first '=', so any later '=' stays in the value part.
                string[] parts = entry.Split(new char[] { '=' }, 2);
                if (parts.Length != 2)
                {
                    errorList.Add(StringResources.BtN() + entry.Trim() + StringResources.bUY());
                    continue;
                }
                // Names are upper-cased and stored in Name, which Decide copies into SetupId. A
                // repeated name overwrites the earlier entry.
                string name = parts[0].Trim().ToUpperInvariant();
                string[] fields = parts[1].Split(new char[] { ',' });
                EntryPolicy policy = new EntryPolicy { Name = name };
                try
                {
                    // An unknown mode makes Enum.Parse throw, and the catch below then records the
                    // whole entry as an error without storing it.
                    policy.Mode = (ScCtx2Pol)Enum.Parse(typeof(ScCtx2Pol), fields[0].Trim(), true);
                    if (fields.Length > 1 && fields[1].Trim().Length > 0)
                        policy.RearmCount = Math.Max(0, Math.Min(30, int.Parse(fields[1].Trim(), TradeReasons.InvariantFormat)));
                    if (fields.Length > 2 && fields[2].Trim().Length > 0)
                        policy.RearmMode = fields[2].Trim().ToUpperInvariant().StartsWith(StringResources.wS()) || fields[2].Trim().ToUpperInvariant() == StringResources.xt() ? ScCtx2Rearm.CONFIRMACION_PRECIO : ScCtx2Rearm.RECUPERACION_EXTREMO;
                    for (int i = 3; i < fields.Length; i++)
                    {
                        string flag = fields[i].Trim().ToUpperInvariant();
                        if (flag.Length == 0)
                            continue;
                        double ratio;
                        if (flag == StringResources.alf())
                            policy.RequireZoneContact = true;
                        else if (flag == StringResources.afy())
                            policy.RequireDepth = true;
                        else if (flag == StringResources.bUy())
                            policy.AllowPending = true;
                        else if (double.TryParse(flag.TrimEnd(new char[] { 'R' }), System.Globalization.NumberStyles.Float, TradeReasons.InvariantFormat, out ratio) && ratio > 0)
                            policy.MinRatio = ratio;
                        else
                            errorList.Add(name + StringResources.bUZ() + fields[i] + StringResources.bUz());
                    }
                    if (policy.RearmCount > 0 && policy.RearmMode == ScCtx2Rearm.RECUPERACION_EXTREMO)
                        policy.RearmMode = ScCtx2Rearm.CONFIRMACION_PRECIO; // rearme manual incompleto = entrada accionable, no bloqueo silencioso
                    policies[name] = policy;
                }
                catch
                {
                    // A failed entry adds the name and its raw value text to the errors.
                    errorList.Add(name + StringResources.buA() + parts[1] + StringResources.bua());
                }
            }

            // The caller gets every collected message in one string, alongside whatever policies
            // did parse.
            errors = string.Join(StringResources.a(), errorList.ToArray());
            return policies;
        }
    }
}
