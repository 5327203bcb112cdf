/*
 * Runs a system-wide pick session: low-level mouse and keyboard hooks are installed on the
 * overlay's thread, mouse moves highlight what lies under the cursor, and a left click turns the
 * top-level window or the element there into a selector that completes the returned task. ESC,
 * token cancellation, a failed click lookup or a hook install failure end the session, and every
 * path except the install failure tears down through DoCleanup, which unhooks and ends the
 * overlay's pick mode. Both pick methods write the same callback, hook and highlight fields, so
 * each call replaces the previous session's callbacks.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Ui;

/// <summary>
/// Picker global do mouse: ESC cancela, hover destaca, clique captura.
/// Exclui o próprio processo, dialogs do sidecar/Electron e o overlay.
/// </summary>
public sealed class MousePickService
{
    private readonly AutomationHost _host;
    private readonly HighlightOverlay _overlay;
    /// <summary>
    /// Names are matched case-insensitively against Process.ProcessName, which carries no file
    /// extension.
    /// </summary>
    private readonly HashSet<string> _excludedProcesses;
    private IntPtr _mouseHook;
    private IntPtr _keyHook;
    private IntPtr _overlayHwnd;
    /// <summary>
    /// The hook delegates live in fields so the garbage collector cannot reclaim them while the
    /// native hooks still point at them.
    /// </summary>
    private NativeMethods.LowLevelProc? _mouseProc;
    private NativeMethods.LowLevelProc? _keyProc;
    private AutomationElement? _lastHighlighted;
    private SelectorWindow? _targetScope;
    private AutomationElement? _targetRoot;
    /// <summary>
    /// Throttle state for ShouldUpdateHighlight; DoCleanup resets both fields so a new session
    /// starts with an immediate highlight.
    /// </summary>
    private DateTime _lastMoveHighlight = DateTime.MinValue;
    private Rectangle _lastHighlightRect = Rectangle.Empty;

    public MousePickService(AutomationHost host, HighlightOverlay overlay)
    {
        _host = host;
        _overlay = overlay;
        _excludedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "electron",
            "rpa-studio-desktop",
            "RpaStudio.Sidecar",
            "sidecar"
        };
    }

    public void SetTargetScope(SelectorWindow scope)
    {
        _targetScope = scope;
    }

    /// <summary>
    /// PickAsync uses _targetRoot as the selector root only when the clicked element shares its
    /// top-level window handle.
    /// </summary>
    public void SetTargetRoot(AutomationElement root, SelectorWindow scope)
    {
        _targetRoot = root;
        _targetScope = scope;
    }

    /// <summary>
    /// Picker só por janelas top-level. Cada hover destaca a janela
    /// inteira (retângulo); o clique devolve o SelectorWindow da janela sob o cursor,
    /// sem nunca escolher um elemento interno. ESC cancela.
    /// </summary>
    public Task<SelectorWindow> PickWindowAsync(CancellationToken ct)
    {
        Console.WriteLine("[pickWindow] iniciado");
        _overlayHwnd = _overlay.OverlayHandle;
        // Continuations run asynchronously so code awaiting the pick does not run inline inside
        // the hook callback on the overlay's thread.
        var tcs = new TaskCompletionSource<SelectorWindow>(TaskCreationOptions.RunContinuationsAsynchronously);

        _mouseProc = (nCode, wParam, lParam) =>
        {
            if (nCode >= 0)
            {
                var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                if (wParam == NativeMethods.WM_MOUSEMOVE)
                {
                    try
                    {
                        var pt = new Point(info.pt.X, info.pt.Y);
                        // The hook struct carries screen coordinates, which FromPoint takes
                        // directly.
                        var element = _host.Automation.FromPoint(pt);
                        // Destaca a janela top-level sob o cursor.
                        if (element != null && !IsExcludedForWindowPick(element))
                        {
                            var top = FindTopWindowElement(element);
                            if (top != null)
                            {
                                _lastHighlighted = top;
                                var rect = top.BoundingRectangle;
                                if (ShouldUpdateHighlight(rect))
                                {
                                    // The rectangle is captured by the closure and drawn on the
                                    // overlay's thread; the throttle above limits how often this
                                    // is done.
                                    RunOnUiThread(() => _overlay.ShowWindowFrame(rect));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (wParam == NativeMethods.WM_LBUTTONDOWN)
                {
                    try
                    {
                        var pt = new Point(info.pt.X, info.pt.Y);
                        var element = _host.Automation.FromPoint(pt);
                        if (element != null && !IsExcludedForWindowPick(element))
                        {
                            var top = FindTopWindowElement(element);
                            if (top != null)
                            {
                                // FindTopWindowElement never returns null, so a click on an
                                // allowed element always produces a window here.
                                var window = SelectorBuilder.WindowFromElement(top);
                                Console.WriteLine($"[pickWindow] selecionado: {window.Title}/{window.ProcessName}");
                                RunOnUiThread(DoCleanup);
                                tcs.TrySetResult(window);
                                // A nonzero return swallows the click, so the application under
                                // the cursor never receives it.
                                return 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[pickWindow] erro: {ex.Message}");
                        RunOnUiThread(DoCleanup);
                        tcs.TrySetException(ex);
                        return 1;
                    }
                }
            }
            // Clicks on excluded elements and all other mouse messages fall through to the next
            // hook, and the session stays active.
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        };

        _keyProc = BuildEscapeHandler(
            cleanup: () => RunOnUiThread(DoCleanup),
            onCancel: () => tcs.TrySetCanceled(),
            logPrefix: "[pickWindow]");

        // Cancelling the token tears down the hooks and cancels the task; if the task already
        // finished, TrySetCanceled does nothing.
        var reg = ct.Register(() =>
        {
            RunOnUiThread(DoCleanup);
            tcs.TrySetCanceled();
        });
        // The registration is released however the task ends, whether by result, cancellation or
        // exception.
        _ = tcs.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);

        try
        {
            // The hooks are installed through the overlay's thread, whose message loop dispatches
            // the low-level hook callbacks. A token already cancelled has ended the task above.
            if (!ct.IsCancellationRequested) RunOnUiThread(InstallHooks);
        }
        catch (Exception ex)
        {
            // An exception from InstallHooks, passed back through Invoke, fails the task instead
            // of escaping to the caller.
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }

    public Task<SelectorModel?> PickAsync(CancellationToken ct)
    {
        _overlayHwnd = _overlay.OverlayHandle;
        Console.WriteLine("[captureSelector] modo global iniciado");
        var tcs = new TaskCompletionSource<SelectorModel?>(TaskCreationOptions.RunContinuationsAsynchronously);

        _mouseProc = (nCode, wParam, lParam) =>
        {
            if (nCode >= 0)
            {
                var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                if (wParam == NativeMethods.WM_MOUSEMOVE)
                {
                    try
                    {
                        var pt = new Point(info.pt.X, info.pt.Y);
                        var element = _host.Automation.FromPoint(pt);
                        if (element != null && !IsExcludedForElementPick(element))
                        {
                            // Unlike window picking, the raw element under the cursor is
                            // highlighted, and zero-sized rectangles are skipped.
                            _lastHighlighted = element;
                            var rect = element.BoundingRectangle;
                            if (rect.Width > 0 && rect.Height > 0 && ShouldUpdateHighlight(rect))
                            {
                                RunOnUiThread(() => _overlay.ShowRect(rect));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (wParam == NativeMethods.WM_LBUTTONDOWN)
                {
                    try
                    {
                        var pt = new Point(info.pt.X, info.pt.Y);
                        var element = _host.Automation.FromPoint(pt);
                        if (element != null && !IsExcludedForElementPick(element))
                        {
                            // The scoped window is the root only for an element inside it.
                            var hwnd = TopLevelWindows.RootHwndOf(element);
                            // Example: with a target root in window A, a click inside A builds the
                            // selector relative to that root, while a click in window B, or an
                            // element with no root handle, passes null.
                            var root = _targetRoot != null && hwnd != IntPtr.Zero && hwnd == TopLevelWindows.RootHwndOf(_targetRoot) ? _targetRoot : null;
                            var selector = SelectorBuilder.FromElement(element, root);
                            Console.WriteLine($"[captureSelector] capturado: {selector.Window.ProcessName}/{selector.Target.AutomationId ?? selector.Target.Name}");
                            RunOnUiThread(DoCleanup);
                            tcs.TrySetResult(selector);
                            return 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[captureSelector] erro: {ex.Message}");
                        RunOnUiThread(DoCleanup);
                        tcs.TrySetException(ex);
                        return 1;
                    }
                }
            }
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        };

        _keyProc = BuildEscapeHandler(
            cleanup: () => RunOnUiThread(DoCleanup),
            onCancel: () => tcs.TrySetCanceled(),
            logPrefix: "[captureSelector]");

        var reg = ct.Register(() =>
        {
            RunOnUiThread(DoCleanup);
            tcs.TrySetCanceled();
        });
        _ = tcs.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);

        try
        {
            if (!ct.IsCancellationRequested) RunOnUiThread(InstallHooks);
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }

    /// <summary>
    /// Invoke is synchronous, so cleanup has finished before the hook callbacks complete the task.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (_overlay.InvokeRequired)
        {
            _overlay.Invoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Zeroing each handle after unhooking lets a second call, for example token cancellation after
    /// ESC, skip the unhook step.
    /// </summary>
    private void DoCleanup()
    {
        if (_mouseHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_mouseHook);
            _mouseHook = IntPtr.Zero;
        }
        if (_keyHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_keyHook);
            _keyHook = IntPtr.Zero;
        }
        _overlay.EndPickMode();
        _lastHighlighted = null;
        _lastHighlightRect = Rectangle.Empty;
        _lastMoveHighlight = DateTime.MinValue;
    }

    /// <summary>
    /// The returned callback watches only key-down events, so a key release of ESC passes through
    /// untouched.
    /// </summary>
    private NativeMethods.LowLevelProc BuildEscapeHandler(Action cleanup, Action onCancel, string logPrefix)
    {
        return (nCode, wParam, lParam) =>
        {
            // Só WM_KEYDOWN
            if (nCode >= 0 && wParam == NativeMethods.WM_KEYDOWN)
            {
                var info = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                if (info.vkCode == NativeMethods.VK_ESCAPE)
                {
                    Console.WriteLine($"{logPrefix} cancelado (ESC)");
                    cleanup();
                    onCancel();
                    // Nonzero return keeps the ESC press from reaching any other application.
                    return 1; // consome
                }
            }
            return NativeMethods.CallNextHookEx(_keyHook, nCode, wParam, lParam);
        };
    }

    private void InstallHooks()
    {
        _overlay.BeginPickMode();
        // Passing null gets the handle of the current process's module, and thread id 0 makes both
        // hooks global.
        var hModule = NativeMethods.GetModuleHandle(null);
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc!, hModule, 0);
        _keyHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _keyProc!, hModule, 0);
        // If either hook fails, pick mode is ended and the exception goes back through
        // RunOnUiThread to the caller's try block.
        if (_mouseHook == IntPtr.Zero || _keyHook == IntPtr.Zero)
        {
            var err = NativeMethods.GetLastError();
            Console.WriteLine($"[pick] hooks falharam: mouse={_mouseHook} key={_keyHook} win32={err}");
            _overlay.EndPickMode();
            throw new InvalidOperationException($"Falha ao instalar hooks de mouse/teclado (Win32={err})");
        }
    }

    /// <summary>
    /// Example: a move at t=0 with rect A returns true; at t=25 ms with rect B it returns false and
    /// B is not stored; at t=50 with rect A it returns false because A matches the last drawn rect;
    /// at t=60 with rect B it returns true.
    /// </summary>
    private bool ShouldUpdateHighlight(Rectangle rect)
    {
        var now = DateTime.UtcNow;
        if ((now - _lastMoveHighlight).TotalMilliseconds < 40)
        {
            return false;
        }
        if (rect == _lastHighlightRect)
        {
            return false;
        }
        _lastMoveHighlight = now;
        _lastHighlightRect = rect;
        return true;
    }

    // Sobe a partir do elemento sob o cursor até a janela top-level (HWND);
    // sem raiz encontrada, devolve o próprio elemento.
    private static AutomationElement? FindTopWindowElement(AutomationElement element)
    {
        return TopLevelWindows.RootOf(element) ?? element;
    }

    /// <summary>
    /// An element counts as overlay if either its top-level window handle or its own native handle
    /// equals the overlay handle; with no overlay handle nothing is treated as overlay.
    /// </summary>
    private bool IsOverlayElement(AutomationElement el)
    {
        if (_overlayHwnd == IntPtr.Zero) return false;
        try
        {
            var handle = TopLevelWindows.RootHwndOf(el);
            if (handle != IntPtr.Zero && handle == _overlayHwnd) return true;
            var raw = el.Properties.NativeWindowHandle.ValueOrDefault;
            if (raw != IntPtr.Zero && raw == _overlayHwnd) return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// A missing process id (0), a process that has exited or any property error leaves the element
    /// allowed.
    /// </summary>
    private bool IsExcludedProcess(AutomationElement el)
    {
        try
        {
            var pid = el.Properties.ProcessId.ValueOrDefault;
            if (pid > 0)
            {
                var proc = Process.GetProcessById(pid);
                return _excludedProcesses.Contains(proc.ProcessName);
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Pick por janela — exclui o overlay, os processos próprios e os dialogs WinForms.
    /// </summary>
    private bool IsExcludedForWindowPick(AutomationElement el)
    {
        // Overlay and process checks come first; the Windows Forms check below applies only to
        // elements whose control type is Window.
        if (IsOverlayElement(el)) return true;
        if (IsExcludedProcess(el)) return true;
        try
        {
            // Dialogs WinForms do sidecar, não o app do cliente
            if (el.Properties.ControlType.ValueOrDefault == ControlType.Window)
            {
                // Only Windows Forms top-level windows of this process are excluded.
                if ((el.ClassName ?? "").Contains("WindowsForms10", StringComparison.OrdinalIgnoreCase)
                    && el.Properties.ProcessId.ValueOrDefault == Process.GetCurrentProcess().Id)
                {
                    // Windows Forms windows owned by other processes are still allowed to be
                    // picked.
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Pick de elemento: deixa passar qualquer elemento EXCETO o overlay do sidecar
    /// e os processos excluídos.
    /// </summary>
    private bool IsExcludedForElementPick(AutomationElement el)
    {
        // No control type check here, so elements inside this process's own Windows Forms dialogs
        // are still allowed unless the process name is in the excluded set.
        if (IsOverlayElement(el)) return true;
        if (IsExcludedProcess(el)) return true;
        return false;
    }
}
