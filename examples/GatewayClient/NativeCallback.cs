// The native client's side of a callback on 64-bit Linux. IBibleGatewayAccess takes the callback's
// address as an int, as a 32-bit native client passes it, but Mono places a delegate's native entry
// point above 4 GiB. The client then writes a jump to that entry point into memory mapped below
// 2 GiB and passes the jump's address instead.
using System;
using System.Runtime.InteropServices;

namespace GatewayClient
{
    public static class NativeCallback
    {
        private const int ReadWriteExecute = 0x7;
        private const int PrivateAnonymousBelow2GiB = 0x02 | 0x20 | 0x40;

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

        /// <summary>
        /// Gives the address through which native code calls the delegate. The caller keeps the
        /// delegate alive for as long as the address is used.
        /// </summary>
        public static int Address(Delegate callback)
        {
            long target = Marshal.GetFunctionPointerForDelegate(callback).ToInt64();
            if (target == (int)target)
            {
                return (int)target;
            }

            IntPtr jump = mmap(IntPtr.Zero, (UIntPtr)4096, ReadWriteExecute, PrivateAnonymousBelow2GiB, -1, IntPtr.Zero);
            if (jump == new IntPtr(-1))
            {
                throw new InvalidOperationException("No memory below 2 GiB for the callback: error " + Marshal.GetLastWin32Error());
            }

            // x86-64: movabs rax, target; jmp rax. The arguments stay in their registers.
            var code = new byte[12];
            code[0] = 0x48;
            code[1] = 0xB8;
            BitConverter.GetBytes(target).CopyTo(code, 2);
            code[10] = 0xFF;
            code[11] = 0xE0;
            Marshal.Copy(code, 0, jump, code.Length);
            return jump.ToInt32();
        }
    }
}
