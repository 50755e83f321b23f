/*
 * Wraps the Win32 clipboard. Capture copies every memory-backed format into byte arrays, SetText
 * replaces the contents with UTF-16 text and optional marker formats, and Restore puts a snapshot
 * back. Each call opens the clipboard with retries and closes it in finally. Put copies data into
 * newly allocated movable global memory, which passes to the clipboard when it is set.
 * SequenceNumber exposes the system counter, so a caller can compare it before and after an
 * action.
 */
using System.Runtime.InteropServices;

namespace MicPen.Interop;

/// <summary>
/// クリップボードを直接扱います。中身の退避と復元、文字の書き込み、更新番号。
/// </summary>
internal static class ClipboardNative
{
    /// <summary>
    /// Standard format ids whose handles are GDI objects or owner-drawn data rather than global
    /// memory; IsMemoryFormat rejects them along with the private and GDI-object range.
    /// </summary>
    private const uint CF_BITMAP = 2;
    private const uint CF_METAFILEPICT = 3;
    private const uint CF_PALETTE = 9;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_ENHMETAFILE = 14;
    private const uint CF_OWNERDISPLAY = 0x0080;
    private const uint CF_DSPBITMAP = 0x0082;
    private const uint CF_DSPMETAFILEPICT = 0x0083;
    private const uint CF_DSPENHMETAFILE = 0x008E;
    private const uint CF_PRIVATEFIRST = 0x0200;
    private const uint CF_GDIOBJLAST = 0x03FF;
    private const uint GMEM_MOVEABLE = 0x0002;

    /// <summary>
    /// Up to 10 attempts 20 ms apart, so about 200 ms of waiting before giving up.
    /// </summary>
    private const int OpenAttempts = 10;
    private const int OpenRetryMs = 20;

    // クリップボードの履歴（Win+V）・クラウド同期・クリップボード監視アプリに残さないための形式
    private static readonly uint ExcludeFromMonitor = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint CanIncludeInHistory = RegisterClipboardFormat("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = RegisterClipboardFormat("CanUploadToCloudClipboard");

    /// <summary>退避したクリップボードの中身（形式ごとのデータ）。</summary>
    internal sealed class Snapshot
    {
        public Snapshot(List<(uint Format, byte[] Data)> items) => Items = items;

        public List<(uint Format, byte[] Data)> Items { get; }
    }

    /// <summary>クリップボードの更新番号。中身が変わるたびに増える。</summary>
    public static uint SequenceNumber => GetClipboardSequenceNumber();

    /// <summary>今の中身を退避します。開けなければ null。</summary>
    public static Snapshot? Capture(nint owner)
    {
        if (!Open(owner))
        {
            return null;
        }
        try
        {
            var items = new List<(uint Format, byte[] Data)>();
            var format = 0u;
            // Passing 0 starts the enumeration, and a return of 0 ends it.
            while ((format = EnumClipboardFormats(format)) != 0)
            {
                // メモリ以外（GDI の物やアプリ独自の物）は写せないので退避しない
                if (!IsMemoryFormat(format))
                {
                    continue;
                }
                var handle = GetClipboardData(format);
                if (handle == nint.Zero)
                {
                    continue;
                }
                // Formats whose data can't be read are skipped silently, so a snapshot can hold
                // fewer formats than the clipboard had.
                if (Read(handle) is { } data)
                {
                    items.Add((format, data));
                }
            }
            // The list can be empty; restoring it then leaves the clipboard empty.
            return new Snapshot(items);
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>文字を書き込みます。keepOutOfHistory なら、クリップボードの履歴やクラウドに残さない。</summary>
    public static bool SetText(nint owner, string text, bool keepOutOfHistory)
    {
        if (!Open(owner))
        {
            return false;
        }
        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }
            // (Length + 1) × 2 bytes leaves a zero UTF-16 terminator after the text. For example,
            // "ab" takes 6 bytes: 4 for the characters and 2 zero bytes.
            var bytes = new byte[(text.Length + 1) * 2];
            System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
            if (!Put(CF_UNICODETEXT, bytes))
            {
                return false;
            }
            if (keepOutOfHistory)
            {
                // Each marker is a 4-byte zero value. Their results aren't checked, so the text
                // stays on the clipboard even if a marker fails.
                var zero = BitConverter.GetBytes(0u);
                Put(ExcludeFromMonitor, zero);
                Put(CanIncludeInHistory, zero);
                Put(CanUploadToCloud, zero);
            }
            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>退避した中身に戻します。</summary>
    public static bool Restore(nint owner, Snapshot snapshot)
    {
        if (!Open(owner))
        {
            return false;
        }
        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }
            // Every format is tried even after one fails; the result is true only if all were
            // placed.
            var ok = true;
            foreach (var (format, data) in snapshot.Items)
            {
                ok &= Put(format, data);
            }
            return ok;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Anything not listed, including CF_UNICODETEXT and registered formats, is treated as global
    /// memory that can be copied byte for byte.
    /// </summary>
    private static bool IsMemoryFormat(uint format) => format switch
    {
        CF_BITMAP or CF_METAFILEPICT or CF_PALETTE or CF_ENHMETAFILE
        or CF_OWNERDISPLAY or CF_DSPBITMAP or CF_DSPMETAFILEPICT or CF_DSPENHMETAFILE => false,
        >= CF_PRIVATEFIRST and <= CF_GDIOBJLAST => false,
        _ => true,
    };

    /// <summary>ほかのアプリが開いていると失敗するので、少し待って開き直す。</summary>
    private static bool Open(nint owner)
    {
        for (var i = 0; i < OpenAttempts; i++)
        {
            if (OpenClipboard(owner))
            {
                return true;
            }
            Thread.Sleep(OpenRetryMs);
        }
        return false;
    }

    private static byte[]? Read(nint handle)
    {
        // GlobalSize reports the allocated block, which can be larger than the data first stored,
        // so any padding is copied as well.
        var size = (long)GlobalSize(handle);
        if (size <= 0)
        {
            return null;
        }
        var source = GlobalLock(handle);
        if (source == nint.Zero)
        {
            return null;
        }
        try
        {
            var data = new byte[size];
            Marshal.Copy(source, data, 0, data.Length);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>データを新しいメモリに写してクリップボードに置く。置けたらメモリはクリップボードの物になる。</summary>
    private static bool Put(uint format, byte[] data)
    {
        // At least one byte is allocated so an empty array still gets a valid handle.
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(data.Length, 1));
        if (handle == nint.Zero)
        {
            return false;
        }
        var target = GlobalLock(handle);
        if (target == nint.Zero)
        {
            GlobalFree(handle);
            return false;
        }
        Marshal.Copy(data, 0, target, data.Length);
        GlobalUnlock(handle);
        if (SetClipboardData(format, handle) == nint.Zero)
        {
            // If SetClipboardData fails, the memory still belongs to this process and is freed; on
            // success it must not be freed.
            GlobalFree(handle);
            return false;
        }
        return true;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint hMem);
}
