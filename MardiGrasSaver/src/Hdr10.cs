/*
 * Drives an HDR10 output path alongside OpenGL. Init creates a Direct3D 11 device and checks
 * whether any output of its adapter is in the HDR10 colour space. If so, it builds a flip-model
 * swapchain on the window with HDR10 colour space, static metadata, the back buffer and an
 * intermediate texture, then has the Renderer make a framebuffer for GL to draw into. All Direct3D
 * and DXGI calls go through COM vtable slots read by Fn. Each frame needs Begin, GL drawing into
 * the returned framebuffer, then End, which moves the pixels into the texture, copies it to the
 * back buffer and presents. Info collects a readable log of each decision.
 */
using System;
using System.Runtime.InteropServices;

namespace MardiGrasSaver
{
    // HDR10 swapchain: shader renders R10G10B10A2 (PQ-encoded) into an intermediate texture which we copy to
    // the back buffer. The texture is shared via GL/D3D interop, or filled by GL readback + D3D11 update.
    class Hdr10 : IDisposable
    {
        const uint FMT_R10G10B10A2 = 24;
        const uint CS_HDR10 = 12;
        IntPtr dev, ctx, sc, back, tex;
        IntPtr glDev, glObj;
        PresentFn present;
        CopyFn copy;
        UpdateFn update;
        uint glTex, fbo;
        bool interop;
        IntPtr staging;
        /// <summary>
        /// The size is fixed at Init; nothing in this class resizes the swapchain, texture or
        /// staging buffer.
        /// </summary>
        int W, H;
        public string Info = "";

        [DllImport("d3d11.dll")] static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr sw, uint flags,
            IntPtr levels, uint nLevels, uint sdk, out IntPtr device, out int level, out IntPtr context);

        /// <summary>
        /// Reads the object's vtable pointer, then the function pointer at the given slot, and
        /// wraps it as delegate type T. A slot is the method's position in the interface's vtable.
        /// </summary>
        static T Fn<T>(IntPtr obj, int slot) where T : class
        {
            IntPtr fp = Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fp, typeof(T));
        }
        static IntPtr QI(IntPtr obj, string iid)
        {
            Guid g = new Guid(iid);
            IntPtr p;
            // Slot 0 of every COM interface is QueryInterface. A failing HRESULT returns
            // IntPtr.Zero instead of throwing, so callers must test the result.
            int hr = Fn<QIFn>(obj, 0)(obj, ref g, out p);
            return hr < 0 ? IntPtr.Zero : p;
        }
        static void Rel(ref IntPtr p)
        {
            // Slot 2 is Release. The pointer is zeroed afterwards, so a second call does nothing.
            if (p != IntPtr.Zero) { Fn<RelFn>(p, 2)(p); p = IntPtr.Zero; }
        }
        static void Check(int hr, string what)
        {
            // Any negative HRESULT counts as failure; X8 prints its bits as unsigned hex, so -1
            // shows as 0xFFFFFFFF.
            if (hr < 0) throw new Exception(what + " failed (0x" + hr.ToString("X8") + ")");
        }

        public bool UsesInterop { get { return interop; } }

        /// <summary>
        /// Returns false only when no output is in HDR10 and force is false; later failures throw.
        /// In both cases dev and ctx already exist, so the caller must Dispose the object, as
        /// GLForm does.
        /// </summary>
        public bool Init(IntPtr hwnd, int w, int h, float peak, Renderer r, bool force)
        {
            W = w; H = h;
            int featureLevel;
            Check(D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7,
                out dev, out featureLevel, out ctx), "D3D11CreateDevice");
            IntPtr dxgiDevice = QI(dev, "54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            IntPtr adapter;
            Check(Fn<GetPtrFn>(dxgiDevice, 7)(dxgiDevice, out adapter), "GetAdapter");
            Rel(ref dxgiDevice);

            // Check if any attached output is HDR-enabled.
            bool anyHdr = false;
            IntPtr output, output6, factory;
            // One 160-byte buffer is reused for every output's description. The colour space, peak
            // luminance and UTF-16 name are read at fixed byte offsets in it, and the peak's 32
            // bits are reinterpreted as a float.
            IntPtr descBuf = Marshal.AllocHGlobal(160);
            uint o = 0;
            // Enumeration stops at the first index that returns a failing HRESULT. Outputs whose
            // query or description call fails are skipped but still released.
            while (Fn<EnumFn>(adapter, 7)(adapter, o, out output) >= 0)
            {
                output6 = QI(output, "068346e8-aaec-4b84-add7-137f513f77a1");
                if (output6 != IntPtr.Zero && Fn<DescFn>(output6, 27)(output6, descBuf) >= 0)
                {
                    uint cs = (uint)Marshal.ReadInt32(descBuf, 100);
                    float maxl = BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(descBuf, 140)), 0);
                    string name = Marshal.PtrToStringUni(descBuf, 32).TrimEnd('\0');
                    Info += "display " + name + ": " + (cs == CS_HDR10 ? "HDR on" : "SDR") + ", panel peak ~" + maxl.ToString("0") + " nits\n";
                    if (cs == CS_HDR10) anyHdr = true;
                }
                Rel(ref output6); Rel(ref output); o++;
            }
            Marshal.FreeHGlobal(descBuf);
            // With force set, the swapchain is built even when no display reports HDR10.
            if (!anyHdr && !force)
            {
                Rel(ref adapter);
                Info += "no display has Windows HDR on -> SDR\n";
                return false;
            }

            Guid iidF2 = new Guid("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
            Check(Fn<GetParentFn>(adapter, 6)(adapter, ref iidF2, out factory), "GetParent(IDXGIFactory2)");
            Rel(ref adapter);

            SWAPDESC1 desc = new SWAPDESC1();
            desc.Width = (uint)w;
            desc.Height = (uint)h;
            desc.Format = FMT_R10G10B10A2;
            desc.SampleCount = 1;
            desc.BufferUsage = 0x20;
            desc.BufferCount = 2;
            desc.Scaling = 0;
            desc.SwapEffect = 4;                                      // FLIP_DISCARD
            IntPtr sc1;
            Check(Fn<CreateSCFn>(factory, 15)(factory, dev, hwnd, ref desc, IntPtr.Zero, IntPtr.Zero, out sc1), "CreateSwapChainForHwnd");
            Fn<MWAFn>(factory, 8)(factory, hwnd, 3);
            Rel(ref factory);

            sc = QI(sc1, "94d99bdb-f1f8-4ab0-b236-7da0170edab1"); // IDXGISwapChain3
            Rel(ref sc1);
            if (sc == IntPtr.Zero) throw new Exception("IDXGISwapChain3 unavailable");
            uint support;
            Fn<CheckCSFn>(sc, 37)(sc, CS_HDR10, out support);
            // A missing support bit only adds a warning to Info; setting the colour space is the
            // step that must succeed.
            if ((support & 1) == 0) Info += "warning: swapchain reports no HDR10 present support\n";
            Check(Fn<SetCSFn>(sc, 38)(sc, CS_HDR10), "SetColorSpace1(HDR10)");

            // HDR10 static metadata: primaries x/y, luminance max/min
            IntPtr sc4 = QI(sc, "3d585d5a-bd4a-489e-b1f4-3dbcb6452ffb"); // IDXGISwapChain4
            // Metadata is sent only when the newer swapchain interface is available; otherwise
            // this step is skipped silently. Layout: eight 16-bit x/y values at bytes 0-15, 32-bit
            // maximum and minimum luminance at 16 and 20, and two 16-bit light levels at 24 and
            // 26.
            if (sc4 != IntPtr.Zero)
            {
                byte[] md = new byte[28];
                ushort[] xy = { 35400, 14600, 8500, 39850, 6550, 2300, 15635, 16450 };
                for (int i = 0; i < 8; i++) BitConverter.GetBytes(xy[i]).CopyTo(md, i * 2);
                // peak is truncated to a whole number: 1000.7 nits writes 1000 here and in MaxCLL.
                // The settings dialog caps peak at 10000, which fits the 16-bit field.
                BitConverter.GetBytes((uint)peak).CopyTo(md, 16);
                BitConverter.GetBytes(0x32u).CopyTo(md, 20);
                BitConverter.GetBytes((ushort)peak).CopyTo(md, 24);       // MaxCLL
                BitConverter.GetBytes((ushort)400).CopyTo(md, 26);         // MaxFALL
                Fn<MetaFn>(sc4, 40)(sc4, 1, 28, md);                       // HDR10 metadata
                Rel(ref sc4);
            }
            Guid iidTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
            Check(Fn<GetBufFn>(sc, 9)(sc, 0, ref iidTex, out back), "GetBuffer");

            // intermediate texture for our render
            TEXDESC td = new TEXDESC();
            td.Width = (uint)w;
            td.Height = (uint)h;
            td.MipLevels = 1;
            td.ArraySize = 1;
            td.Format = FMT_R10G10B10A2;
            td.SampleCount = 1;
            td.BindFlags = 0x28;
            // The texture matches the swapchain's size and format, so End can copy it to the back
            // buffer as a whole resource.
            Check(Fn<CreateTexFn>(dev, 5)(dev, ref td, IntPtr.Zero, out tex), "CreateTexture2D");

            // Resolved once here, so End, which runs every frame, does not repeat the vtable
            // reads.
            present = Fn<PresentFn>(sc, 8);
            copy = Fn<CopyFn>(ctx, 47);
            update = Fn<UpdateFn>(ctx, 48);

            // Prefer GL_NV_DX_interop2 so the shader writes the intermediate texture directly
            if (GL.DXOpenDevice != null && GL.DXRegisterObject != null)
            {
                glDev = GL.DXOpenDevice(dev);
                if (glDev != IntPtr.Zero)
                {
                    GL.GenTextures(1, out glTex);
                    glObj = GL.DXRegisterObject(glDev, tex, glTex, GL.GL_TEXTURE_2D, 2); // write-discard access
                    interop = glObj != IntPtr.Zero;
                    // If registration fails, the GL texture is deleted and the readback path below
                    // is used instead.
                    if (!interop) { GL.DeleteTextures(1, ref glTex); glTex = 0; }
                }
            }
            if (!interop)
            {
                glTex = Renderer.MakeTexture(w, h, 0x8059, GL.GL_RGBA, 0x8368); // RGB10_A2 + RGBA
                // Four bytes per packed pixel; for example, 1920x1080 needs 8,294,400 bytes.
                staging = Marshal.AllocHGlobal(w * h * 4);
            }
            // GL may only use an interop texture while it is locked, so the framebuffer is
            // attached inside a lock.
            if (interop) GL.DXLockObjects(glDev, 1, new IntPtr[] { glObj });
            fbo = r.FboForTexture(glTex);
            if (interop) GL.DXUnlockObjects(glDev, 1, new IntPtr[] { glObj });

            Info += "HDR10 swapchain " + w + "x" + h + " (BT.2020 PQ, peak " + peak + " nits), " +
                    (interop ? "GL/D3D interop" : "readback copy") + "\n";
            return true;
        }

        public uint Begin()
        {
            // The lock stays held through the caller's drawing until End.
            if (interop) GL.DXLockObjects(glDev, 1, new IntPtr[] { glObj });
            return fbo;
        }

        public void End()
        {
            // Unlocking hands the texture back to Direct3D before the copy below.
            if (interop) GL.DXUnlockObjects(glDev, 1, new IntPtr[] { glObj });
            else
            {
                GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fbo);
                GL.PixelStorei(GL.GL_PACK_ALIGNMENT, 4);
                // Reads the whole W x H frame into staging with 4-byte row alignment, which
                // matches the row pitch W*4 given to the texture update. The null box updates the
                // entire texture.
                GL.ReadPixels(0, 0, W, H, GL.GL_RGBA, 0x8368, staging); // GL_RGBA / GL_UNSIGNED_INT_2_10_10_10_REV
                update(ctx, tex, 0, IntPtr.Zero, staging, (uint)(W * 4), 0);
            }
            copy(ctx, back, tex);
            // Sync interval 1 waits for one vertical blank per present.
            present(sc, 1, 0);
        }

        public void Dispose()
        {
            // The back buffer and texture are released before the swapchain, context and device.
            // Rel zeroes each pointer, so repeated calls do nothing.
            Rel(ref back); Rel(ref tex); Rel(ref sc); Rel(ref ctx); Rel(ref dev);
            if (staging != IntPtr.Zero) { Marshal.FreeHGlobal(staging); staging = IntPtr.Zero; }
        }

        /// <summary>
        /// Field order and sizes must match the DXGI swapchain description that
        /// CreateSwapChainForHwnd reads.
        /// </summary>
        struct SWAPDESC1
        {
            public uint Width;
            public uint Height;
            public uint Format;
            public int Stereo;
            public uint SampleCount;
            public uint SampleQuality;
            public uint BufferUsage;
            public uint BufferCount;
            public uint Scaling;
            public uint SwapEffect;
            public uint AlphaMode;
            public uint Flags;
        }

        struct TEXDESC
        {
            public uint Width;
            public uint Height;
            public uint MipLevels;
            public uint ArraySize;
            public uint Format;
            public uint SampleCount;
            public uint SampleQuality;
            public uint Usage;
            public uint BindFlags;
            public uint CPUAccessFlags;
            public uint MiscFlags;
        }

        /// <summary>
        /// Each delegate takes the COM object as its first parameter, because the calls go straight
        /// to vtable function pointers.
        /// </summary>
        delegate int QIFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        delegate uint RelFn(IntPtr self);
        delegate int GetPtrFn(IntPtr self, out IntPtr p);
        delegate int EnumFn(IntPtr self, uint i, out IntPtr p);
        delegate int DescFn(IntPtr self, IntPtr desc);
        delegate int GetParentFn(IntPtr self, ref Guid iid, out IntPtr p);
        delegate int CreateSCFn(IntPtr self, IntPtr device, IntPtr hwnd, ref SWAPDESC1 d, IntPtr fs, IntPtr restrict, out IntPtr sc);
        delegate int MWAFn(IntPtr self, IntPtr hwnd, uint flags);
        delegate int GetBufFn(IntPtr self, uint idx, ref Guid iid, out IntPtr surf);
        delegate int CheckCSFn(IntPtr self, uint cs, out uint support);
        delegate int SetCSFn(IntPtr self, uint cs);
        delegate int MetaFn(IntPtr self, uint type, uint size, byte[] data);
        delegate int PresentFn(IntPtr self, uint sync, uint flags);
        delegate int CreateTexFn(IntPtr self, ref TEXDESC d, IntPtr init, out IntPtr tex);
        delegate void CopyFn(IntPtr self, IntPtr dst, IntPtr src);
        delegate void UpdateFn(IntPtr self, IntPtr dst, uint sub, IntPtr box, IntPtr data, uint rowPitch, uint depthPitch);
    }
}
