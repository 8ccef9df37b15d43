using System.Runtime.InteropServices;

namespace ValmeBex;

/// <summary>
/// Members that newer .NET has and Polyfill does not give net48.
/// </summary>
internal static class Compat
{
    private const uint EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// net48 has no placeholder property; the box's cue banner shows the hint once the box has
        /// a handle. Where user32 is absent (Mono) no hint shows.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                void Apply()
                {
                    try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value); }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                }

                if (box.IsHandleCreated) Apply();
                else box.HandleCreated += (_, _) => Apply();
            }
        }
    }
}
