namespace IxvoNo.Internal.CommandLine;

/// <summary>Coloured console output and progress dots.</summary>
public static class ConEx
{
    /// <summary>
    /// Tracks whether the cursor is at a line start, so that Ln(false) ends only lines left open.
    /// This static state is shared across all callers.
    /// </summary>
    static bool _atLineStart = true;
    static DateTime _lastPeriodicRun = DateTime.UtcNow;

    static void Write(string? text, ConsoleColor? fg = null, ConsoleColor? bg = null, bool newLine = true)
    {
        // Colours are restored after each coloured write so they do not leak into later output.
        var (oldFg, oldBg) = (Console.ForegroundColor, Console.BackgroundColor);
        if (fg is not null) Console.ForegroundColor = fg.Value;
        if (bg is not null) Console.BackgroundColor = bg.Value;
        if (newLine) Console.WriteLine(text);
        else Console.Write(text);
        if (fg is not null || bg is not null)
        {
            Console.ForegroundColor = oldFg;
            Console.BackgroundColor = oldBg;
        }

        // A non-newline write of empty text leaves the line-start state as it was.
        if (newLine || !string.IsNullOrEmpty(text))
        {
            _atLineStart = newLine;
        }
    }

    /// <summary>Ends the line; with <paramref name="always"/> false only when the cursor is not at a line start.</summary>
    public static void Ln(bool always = true)
    {
        if (always || !_atLineStart) Write("");
    }

    /// <summary>Writes a line; with <paramref name="always"/> false, first ends a line left open by progress dots.</summary>
    public static void Ln(string? text, bool always = true)
    {
        if (!always) Ln(false);
        Write(text);
    }

    public static void Text(string text) => Write(text, newLine: false);
    public static void Info(string text) => Write(text, ConsoleColor.Gray);
    public static void InfoText(string text) => Write(text, ConsoleColor.Gray, newLine: false);
    public static void EmInfo(string? text) => Write(text, ConsoleColor.White);
    public static void EmInfoText(string text) => Write(text, ConsoleColor.White, newLine: false);
    public static void Warn(string text) => Write(text, ConsoleColor.Yellow);
    public static void WarnText(string text) => Write(text, ConsoleColor.Yellow, newLine: false);
    public static void Error(string text) => Write(text, ConsoleColor.Red);
    public static void Succeed(string text) => Write(text, ConsoleColor.Green);
    public static void Fail(string text) => Write(text, ConsoleColor.Red);
    public static void Exception(Exception e) => Write(e.ToString(), ConsoleColor.Red);

    public static void Magenta(string text) => Write(text, ConsoleColor.Magenta, newLine: false);
    public static void MagentaLn() => Write("", ConsoleColor.Magenta);
    public static void MagentaLn(string text) => Write(text, ConsoleColor.Magenta);

    public static void MagentaLn(string text, bool always)
    {
        if (!always) Ln(false);
        Write(text, ConsoleColor.Magenta);
    }

    public static void GreenLn(string text) => Write(text, ConsoleColor.Green);
    public static void DarkGreenLn(string text) => Write(text, ConsoleColor.DarkGreen);
    public static void CyanLn(string text) => Write(text, ConsoleColor.Cyan);
    public static void YellowLn(string text) => Write(text, ConsoleColor.Yellow);
    public static void BlueLn(string text) => Write(text, ConsoleColor.Blue);
    public static void Cyan(string text) => Write(text, ConsoleColor.Cyan, newLine: false);
    public static void Gray(string text) => Write(text, ConsoleColor.Gray, newLine: false);

    /// <summary>Progress with a dot per <paramref name="batchCount"/> items; false tells the caller to stop.</summary>
    public static bool DotProgress(long startSeqNo, bool stopBySpaceOrEsc, CancellationToken ct) =>
        Progress(startSeqNo, false, ct, 1000, 5, null, null, null, null, null, null, stopBySpaceOrEsc);

    /// <summary>
    /// Progress with a dot per batch of items and the running count at the end of each line.
    /// <paramref name="onBatch"/> runs at each batch, <paramref name="delegateAfter60S"/> at a batch a minute after
    /// it last ran, and <paramref name="delegateFinally"/> when <paramref name="final"/> is true. Returns false when
    /// <paramref name="ct"/> is cancelled, Space or Esc is pressed, or a delegate returns false.
    /// </summary>
    public static bool DotProgress(long startSeqNo, bool final = false, CancellationToken ct = default,
        int batchCount = 1000, int width = 5,
        Func<bool>? onBatch = null, Func<bool>? delegateAfter60S = null, Func<bool>? delegateOnStop = null,
        Func<bool>? delegateFinally = null, ConsoleColor? dotColorFg = null, ConsoleColor? dotColorBg = null) =>
        Progress(startSeqNo, final, ct, batchCount, width, onBatch, delegateAfter60S, delegateFinally, delegateOnStop,
            dotColorFg, dotColorBg, true);

    static bool Progress(long seqNo, bool final, CancellationToken ct, int perDot, int width,
        Func<bool>? onBatch, Func<bool>? periodic, Func<bool>? onFinal, Func<bool>? onStop,
        ConsoleColor? fg, ConsoleColor? bg, bool stopByKey)
    {
        // Clamped to 1 so the modulo below never divides by zero.
        perDot = Math.Max(1, perDot);
        bool keepGoing = true;

        // The final call ends any open line and prints the total. It checks neither cancellation
        // nor keys and never calls onStop.
        if (final)
        {
            keepGoing = onFinal?.Invoke() ?? true;
            Ln(false);
            Write($"{seqNo:N0}", fg, bg);
            return keepGoing;
        }

        // Sequence number 0 only restarts the one-minute timer.
        if (seqNo == 0)
        {
            _lastPeriodicRun = DateTime.UtcNow;
        }
        else if (seqNo % perDot == 0)
        {
            keepGoing = onBatch?.Invoke() ?? true;
            // The periodic delegate runs only on a batch boundary, so with slow batches it may run
            // well after a minute.
            if (DateTime.UtcNow - _lastPeriodicRun >= TimeSpan.FromSeconds(60))
            {
                _lastPeriodicRun = DateTime.UtcNow;
                // &= keeps a false from onBatch; periodic still runs in that case.
                keepGoing &= periodic?.Invoke() ?? true;
            }

            Write(".", fg, bg, newLine: false);
            // With the defaults, the count follows every 1000 × 5 × 10 = 50,000 items, after 50
            // dots. The long cast keeps the product from overflowing int.
            if (seqNo % ((long)perDot * Math.Max(1, width) * 10) == 0)
            {
                Write($" {seqNo:N0}", fg, bg);
            }
        }

        // Cancellation and keys are checked on every call, not only at batch boundaries.
        if (ct.IsCancellationRequested || (stopByKey && StopKeyPressed()))
        {
            keepGoing = false;
        }

        if (!keepGoing)
        {
            // onStop runs on every call that returns false, not just the first.
            onStop?.Invoke();
        }

        return keepGoing;
    }

    static bool StopKeyPressed()
    {
        // Skips the check when input is redirected, where KeyAvailable throws. Each call consumes
        // at most one key, and other keys are discarded.
        if (Console.IsInputRedirected || !Console.KeyAvailable) return false;
        var key = Console.ReadKey(true).Key;
        return key is ConsoleKey.Spacebar or ConsoleKey.Escape;
    }
}

/// <summary>The <see cref="ConEx"/> members that callers use on a string or an exception.</summary>
public static class ConExExtensions
{
    public static void Info(this string text) => ConEx.Info(text);
    public static void Warn(this string text) => ConEx.Warn(text);
    public static void Error(this string text) => ConEx.Error(text);
    public static void MagentaLn(this string text, bool always) => ConEx.MagentaLn(text, always);
    public static void Exception(this Exception e) => ConEx.Exception(e);
}
