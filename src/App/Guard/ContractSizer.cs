using System;

namespace App.Guard
{
    /// <summary>
    /// Position-sizing helper. Conservative — never recommends a size that
    /// violates the risk budget, and never rounds <em>up</em> when leftover
    /// risk exists.
    /// </summary>
    public static class ContractSizer
    {
        public static int ContractCount(double stopDistancePoints,
                                        double pointValue,
                                        double riskBudgetUsd,
                                        int maxContracts)
        {
            // Any zero or negative input returns zero contracts rather than dividing by zero.
            if (stopDistancePoints <= 0 || pointValue <= 0 || riskBudgetUsd <= 0)
                return 0;

            double riskPerContract = stopDistancePoints * pointValue;
            // Always rounds down; the tiny epsilon stops a division like 300 / 100 landing at
            // 2.9999 and losing a contract.
            int raw = (int)Math.Floor((riskBudgetUsd / riskPerContract) + 1e-9);
            // A maxContracts of zero or less is treated as 1, but the result can still be 0 when
            // the budget cannot cover one contract.
            return Math.Max(0, Math.Min(raw, Math.Max(1, maxContracts)));
        }
    }
}
