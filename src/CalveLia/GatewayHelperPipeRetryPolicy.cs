/*
 * Turns a positive failure count into a retry delay that doubles from 250 ms and stops at 5000 ms,
 * so the sixth failure gives 5000.
 */
using System;

namespace CalveLia;

public static class GatewayHelperPipeRetryPolicy
{
    public static int DelayMilliseconds(int failureCount)
    {
        if (failureCount < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureCount), "failure_count_must_be_positive");
        }

        int exponent = Math.Min(failureCount - 1, 5);
        return Math.Min(250 * (1 << exponent), 5000);
    }
}
