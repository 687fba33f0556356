/*
 * Gathers static helpers for a drawing and design-time toolkit: alignment and scaling arithmetic
 * for placing images and text, GDI+ image conversions (grayscale, 1bpp, rotation), path builders
 * for rounded rectangles and bitmap outlines, BinaryFormatter round-tripping through byte arrays
 * and Base64 strings, reflection-based instance creation, and compiling source text into an
 * in-memory assembly. The methods share no state and can be called in any order. The serialization
 * pairs are layered, so the string forms only add or strip Base64 around the byte forms. Several
 * methods report failures by logging through SysLog and returning null rather than throwing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.CodeDom.Compiler;

namespace Ax.Tools
{
    /// <summary>
    /// 序列化和反序列化,根据类型动态创建对象等
    /// </summary>
    public static class Serializer
    {
        #region 各种计算

        /// <summary>
        /// 根据指定的对其方式返回所在矩形的坐标
        /// </summary>
        /// <param name="align">对齐方式</param>
        /// <param name="imgSize">要定位的矩形大小</param>
        /// <param name="org">要计算的源大小</param>
        /// <param name="fixPoint">修正值</param>
        /// <returns>返回左上角的坐标值</returns>
        public static Point GetImagePoint(ContentAlignment align, Size imgSize, Rectangle org, Point fixPoint)
        {
            // Any alignment outside the nine listed cases leaves the point at (0,0). The centered
            // cases add fixPoint to the offset computed from org's size alone, while the left,
            // right, top and bottom cases use org's edges and ignore fixPoint.
            Point point = new Point();
            switch (align)
            {
                case ContentAlignment.BottomCenter:
                    // Example: org width 100, image width 40, fixPoint.X 5 gives X = (100-40)/2+5
                    // = 35.
                    point.X = (org.Width - imgSize.Width) / 2 + fixPoint.X;
                    point.Y = org.Bottom - imgSize.Height;
                    break;
                case ContentAlignment.BottomLeft:
                    point.X = org.X;
                    point.Y = org.Bottom - imgSize.Height;
                    break;
                case ContentAlignment.BottomRight:
                    point.X = org.Right - imgSize.Width;
                    point.Y = org.Bottom - imgSize.Height;
                    break;
                case ContentAlignment.MiddleCenter:
                    point.X = (org.Width - imgSize.Width) / 2 + fixPoint.X;
                    point.Y = (org.Height - imgSize.Height) / 2 + fixPoint.Y;
                    break;
                case ContentAlignment.MiddleLeft:
                    point.X = org.Left;
                    point.Y = (org.Height - imgSize.Height) / 2 + fixPoint.Y;
                    break;
                case ContentAlignment.MiddleRight:
                    point.X = org.Right - imgSize.Width;
                    point.Y = (org.Height - imgSize.Height) / 2 + fixPoint.Y;
                    break;
                case ContentAlignment.TopCenter:
                    point.X = (org.Width - imgSize.Width) / 2 + fixPoint.X;
                    point.Y = org.Top;
                    break;
                case ContentAlignment.TopLeft:
                    point.X = org.Left;
                    point.Y = org.Top;
                    break;
                case ContentAlignment.TopRight:
                    point.X = org.Right - imgSize.Width;
                    point.Y = org.Top;
                    break;
            }
            return point;
        }

        /// <summary>
        /// 中心对齐坐标
        /// </summary>
        /// <param name="spc"></param>
        /// <param name="org"></param>
        /// <returns></returns>
        public static PointF CenterLoaction(RectangleF spc, RectangleF org)
        {
            PointF point = new PointF();
            // Each axis is handled separately. A smaller spc is centered inside org, and otherwise
            // the smaller of the two starting coordinates is used.
            if (spc.Width < org.Width)
            {
                // Example: spc width 50, org width 100 at X 10 gives X = (100-50)/2+10 = 35.
                point.X = (org.Width - spc.Width) / 2 +org.X;
            }
            else
            {
                if (spc.X > org.X)
                {
                    point.X = org.X;
                }
                else
                {
                    point.X = spc.X;
                }
            }

            if (spc.Height < org.Height)
            {
                point.Y = (org.Height - spc.Height) / 2 +org.Y;
            }
            else
            {
                if (spc.Y > org.Y)
                {
                    point.Y = org.Y;
                }
                else
                {
                    point.Y = spc.Y;
                }
            }
            return point;
        }

        /// <summary>
        /// 根据指定的尺寸和原始大小计算图像的新大小
        /// </summary>
        /// <param name="spcWidth">指定的宽度</param>
        /// <param name="spcHeight">指定的高度</param>
        /// <param name="orgWidth">源宽度</param>
        /// <param name="orgHeight">源度度</param>
        /// <returns>如果都小则按比例等比放大到指定尺寸内,如果有一个大或都大则按缩小的比例等比缩放</returns>
        public static SizeF AdjustSize(float spcWidth, float spcHeight, float orgWidth, float orgHeight)
        {
            // Scales org to fit inside spc while keeping its aspect ratio. One side always equals
            // the spec, and the other is rounded to a whole number.
            SizeF rectSize = new SizeF();
            //如果源矩形不大于目标矩形,获取放大系数
            if ((orgWidth <= spcWidth) && (orgHeight <= spcHeight))
            {
                // In this branch both ratios are at least 1 for positive sizes, so the first arm
                // of each conditional below is the one that runs.
                float w = spcWidth / orgWidth;
                float h = spcHeight / orgHeight;
                // The smaller enlargement ratio wins so the other side does not overflow. Example:
                // org 100x50 in spc 200x200 gives w=2, h=4, so the result is 200 x round(50*2) =
                // 200x100.
                if (w < h)
                {
                    rectSize.Width = spcWidth;
                    rectSize.Height = (float)((w >= 1) ? Math.Round(orgHeight * w) : Math.Round(orgHeight / w));
                }
                else if (w > h)
                {
                    rectSize.Height = spcHeight;
                    rectSize.Width = (float)((h >= 1) ? Math.Round(orgWidth * h) : Math.Round(orgWidth / h));
                }
                else
                {
                    rectSize.Width = spcWidth;
                    rectSize.Height = spcHeight;
                }
            }
            else///源矩形大于目标矩形或之一大于时计算缩小系数
            {
                // At least one ratio here exceeds 1. The branch taken always uses the larger
                // ratio, so for positive sizes its conditional divides.
                float w = orgWidth / spcWidth;
                float h = orgHeight / spcHeight;
                // Example: org 400x100 in spc 200x200 gives w=2, h=0.5, so the result is 200 x
                // round(100/2) = 200x50.
                if (w > h)
                {
                    rectSize.Width = spcWidth;
                    rectSize.Height = (float)((w >= 1) ? Math.Round(orgHeight / w) : Math.Round(orgHeight * w));
                }
                else if (w < h)
                {
                    rectSize.Height = spcHeight;
                    rectSize.Width = (float)((h >= 1) ? Math.Round(orgWidth / h) : Math.Round(orgWidth * h));
                }
                else
                {
                    // Equal ratios mean org already has spc's aspect ratio, so spc is returned
                    // unchanged.
                    rectSize.Width = spcWidth;
                    rectSize.Height = spcHeight;
                }
            }
            return rectSize;
        }

        /// <summary>
        /// 收集绘制字符的格式
        /// </summary>
        /// <param name="align">对齐方式</param>
        /// <param name="wordwrap">是否指定为不进行长度控制</param>
        /// <returns></returns>
        public static StringFormat GetStringFormat(ContentAlignment align, bool wordwrap)
        {
            // The returned StringFormat is disposable and is owned by the caller. Alignment sets
            // the horizontal position and LineAlignment the vertical one.
            StringFormat sf = new StringFormat();
            switch (align)
            {
                case ContentAlignment.BottomCenter:
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomLeft:
                    sf.Alignment = StringAlignment.Near;
                    sf.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomRight:
                    sf.Alignment = StringAlignment.Far;
                    sf.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.MiddleCenter:
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleLeft:
                    sf.Alignment = StringAlignment.Near;
                    sf.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleRight:
                    sf.Alignment = StringAlignment.Far;
                    sf.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.TopCenter:
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopLeft:
                    sf.Alignment = StringAlignment.Near;
                    sf.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopRight:
                    sf.Alignment = StringAlignment.Far;
                    sf.LineAlignment = StringAlignment.Near;
                    break;
            }
            // With wordwrap set, NoWrap is not among the flags, so text may wrap, and NoClip lets
            // it draw past the layout rectangle. Otherwise text stays on one line and is cut at a
            // word boundary with an ellipsis.
            if (wordwrap)
            {
                sf.FormatFlags = StringFormatFlags.NoClip;
            }
            else
            {
                sf.FormatFlags = StringFormatFlags.NoWrap;
                sf.Trimming = StringTrimming.EllipsisWord;
            }
            return sf;
        }
        #endregion
        #region 图像相关
        /// <summary>
        /// *位图转换成灰度图像
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static Image ColorMatr(Image bmp)
        {
            // Each of the first three matrix columns gives an output channel. All three equal
            // 0.299R + 0.587G + 0.114B, so every pixel becomes gray while alpha passes through.
            // The source image is left undisposed and a new same-sized bitmap is returned.
            ImageAttributes imgAttributes = new ImageAttributes();
            float[][] floatColorMatrix ={
			new float[]{0.299f, 0.299f, 0.299f, 0, 0},
			new float[]{0.587f, 0.587f, 0.587f, 0, 0},
			new float[]{0.114f, 0.114f, 0.114f, 0, 0},
			new float[]{     0,      0,      0, 1, 0},
			new float[]{     0,      0,      0, 0, 1} };
            ColorMatrix cm = new ColorMatrix(floatColorMatrix);
            imgAttributes.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            Bitmap dstBmp = new Bitmap(bmp.Width,bmp.Height);
            using(Graphics g = Graphics.FromImage(dstBmp))
                g.DrawImage(bmp, 
                    new Rectangle(0, 0, bmp.Width, bmp.Height), // bounds
                    0, 0, bmp.Width, bmp.Height,   // selection
                    GraphicsUnit.Pixel, imgAttributes);
            // The attributes are only needed during DrawImage, so they are disposed once the
            // drawing is done.
            imgAttributes.Dispose();
            return dstBmp;
        }

        /// <summary>
        /// 将图像转换为1bpp
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static Image BitmapTo1Bpp(Bitmap img)
        {
            // A pixel whose brightness is 0.5 or more sets its bit, selecting palette index 1, and
            // every other pixel stays at index 0. The source is read pixel by pixel with GetPixel.
            int w = img.Width;
            int h = img.Height;
            Bitmap dstImg = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

            //   Specify   a   pixel   format.
            System.Drawing.Imaging.PixelFormat pxf = System.Drawing.Imaging.PixelFormat.Format1bppIndexed;

            //   Lock   the   bitmap   and   get   the   bitmap   data.
            System.Drawing.Imaging.BitmapData bmpData = dstImg.LockBits(
                                      new System.Drawing.Rectangle(0, 0, w, h),
                                      System.Drawing.Imaging.ImageLockMode.ReadWrite,
                                      pxf);
            for (int y = 0; y < h; y++)
            {

                //   The   destination   pixel.
                //   The   pixel   format   is   Format1bppIndexed.
                //   The   leftmost   pixel   in   each   byte   is   the   most
                //   significant   bit.   The   rightmost   is   the   least
                byte[] row = new byte[(w + 7) / 8];
                for (int x = 0; x < w; x++)
                {
                    Color c = img.GetPixel(x, y);
                    if(c.GetBrightness()>=0.5)
                        row[x/8] |= (byte)(128>>(x%8));
                }

                // Each row starts Stride bytes after the previous one. Only row.Length bytes are
                // written, so any padding at the end of a stride is left as the new bitmap had it.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, (System.IntPtr)((long)bmpData.Scan0 + bmpData.Stride * y), row.Length);

            }

            //   To   commit   the   changes.
            dstImg.UnlockBits(bmpData);

            // UnlockBits must run before the bitmap is returned, or the written rows are not
            // committed to the image.
            return dstImg;
        }

        /// <summary>
        /// 将图像围绕中心顺时针旋转指定的角度
        /// </summary>
        /// <param name="img">图像对象</param>
        /// <param name="angle">角度</param>
        /// <returns></returns>
        public static Image Rotate(Image img, int angle)
        {
            // The canvas keeps the source size, so after rotation any corners that fall outside it
            // are clipped. The source image is disposed at the end, and callers must use only the
            // returned image afterwards.
            Bitmap tmp = new Bitmap(img.Width, img.Height);
            Graphics g = Graphics.FromImage(tmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            Rectangle orgAnchor = new Rectangle(0, 0, img.Width, img.Height);
            //获取图像尺寸和中心点
            PointF center = new PointF(orgAnchor.Width / 2, orgAnchor.Height / 2);
            float x = 0, y = 0;
            // For any image size this works out to 0, so the drawing rectangle covers the whole
            // canvas.
            x = center.X - img.Width / 2;
            y = center.Y - img.Height / 2;
            //根据计算的坐标生成绘制矩形
            RectangleF rect = new RectangleF(x, y, img.Width, img.Height);
            //以矩形坐标建立顺时针旋转坐标系
            PointF leftCenter = new PointF(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            // Translating to the center, rotating by angle degrees, then translating back makes
            // the rotation pivot about the image center instead of the top-left corner.
            g.TranslateTransform(leftCenter.X, leftCenter.Y);
            g.RotateTransform(angle);
            g.TranslateTransform(-leftCenter.X, -leftCenter.Y);
            //使用背景色填充原有图像(**********被转换的图像独立于系统环境,因此颜色不一致**************)
            g.Clear(Color.White);
            // The transform was set before this call, so it is this drawing that appears rotated.
            // The white fill above covers the corners the rotated image leaves empty.
            g.DrawImage(img, rect);
            g.ResetTransform();
            g.Dispose();

            img.Dispose();
            return tmp;
        }
        #endregion

        #region 绘制相关

        /// <summary>
        /// 绘制圆角矩形的路径
        /// </summary>
        /// <param name="rect">矩形定义</param>
        /// <param name="angle">圆角角度</param>
        /// <returns>返回路径</returns>
        public static GraphicsPath GetRoundedRectanglePath(Rectangle rect, int angle)
        {
            // angle is used as the corner radius in pixels, and l is the arc's bounding square.
            // The right and bottom arcs sit one pixel further in, so they lie on the rectangle's
            // last pixel row and column.
            int l = 2 * angle;
            GraphicsPath gp = new GraphicsPath();
            // The arcs run clockwise from the top-right corner. Each AddArc is joined to the
            // previous one by a straight edge, and CloseFigure adds the final left edge.
            gp.AddArc(new RectangleF(rect.Right - l - 1, rect.Y, l, l), 270, 90);
            gp.AddArc(new RectangleF(rect.Right - l - 1, rect.Bottom - l - 1, l, l), 0, 90);
            gp.AddArc(new RectangleF(rect.X, rect.Bottom - l - 1, l, l), 90, 90);
            gp.AddArc(new RectangleF(rect.X, rect.Y, l, l), 180, 90);
            gp.CloseFigure();
            return gp;
        }

        /// <summary>
        /// 根据位图轮廓通过色块组合返回路径
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static GraphicsPath GetBitmapGraphicsPath(Bitmap bitmap, PointF location)
        {
            GraphicsPath Path = new GraphicsPath();
            // The top-left pixel's color is treated as background. Every horizontal run of other
            // colors becomes a one-pixel-high rectangle offset by location.
            Color boundryColour = bitmap.GetPixel(0, 0);
            int left = 0;
            for (int y = 0; y < bitmap.Height; y++)
            {
                left = 0;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (bitmap.GetPixel(x, y) != boundryColour)
                    {
                        left = x;
                        int right = x;
                        // Scans to the first background pixel or the row end. Example: pixels 2..5
                        // differing on row 3 give a rectangle at (location.X+2, location.Y+3) of
                        // width 4.
                        while (right < bitmap.Width)
                        {
                            if (bitmap.GetPixel(right, y) == boundryColour)
                                break;
                            right++;
                        }
                        Path.AddRectangle(new RectangleF(location.X + left, location.Y + y, right - left, 1));
                        // The outer loop's increment then moves past right, which is either a
                        // background pixel or past the row end, so no pixel is tested twice.
                        x = right;
                    }
                }
            }
            return Path;
        }

        #endregion

        #region 序列化、反序列化 

        /// <summary>
        /// 将字符串反序列化
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static object Deserialize(string str)
        {
            // Bad Base64 makes FromBase64String throw here, outside the catch in the byte
            // overload.
            if (str == null) return null;
            byte[] data = Convert.FromBase64String(str);
            return Serializer.Deserialize(data);
        }

        /// <summary>
        /// 将数据反序列化
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        public static object Deserialize(byte[] sb)
        {
            // Any exception while deserializing is logged with its message and turned into null. A
            // null result can therefore mean either null input or a failure.
            if (sb == null) return null;
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                object tmp;
                MemoryStream ms = new MemoryStream(sb);
                // The stream is built over the given array itself, so the bytes must be a complete
                // BinaryFormatter payload.
                tmp = bf.Deserialize(ms);
                ms.Close();
                ms.Dispose();
                return tmp;
            }
            catch (Exception e)
            {
                SysLog.WriteLog("序列化失败", e.Message);
                return null;
            }

        }
        /// <summary>
        /// 序列化对象为字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize(object obj)
        {
            // This is the counterpart of Deserialize(string): BinaryFormatter bytes encoded as
            // Base64.
            if (obj == null) return null;
            byte[] data = SerializeObject(obj);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// 序列化对象为数据
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static byte[] SerializeObject(object obj)
        {
            // Unlike Deserialize, this method catches nothing, so an exception from
            // BinaryFormatter, such as for a type that cannot be serialized, reaches the caller.
            if (obj == null) return null;
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            // ToArray returns only the bytes written, not the stream's whole buffer.
            byte[] bytes = ms.ToArray();
            ms.Close();
            ms.Dispose();
            return bytes;
        }
        #endregion

        #region 借助于类型动态创建对象
        /// <summary>
        /// 借助于类型动态创建对象
        /// </summary>
        /// <param name="t">要创建对象的类型</param>
        /// <param name="args">参数列表</param>
        /// <returns>如果类型为值类型返回null,如果创建有误则通过 SysLog类记录然后返回null</returns>
        public static object GetObjectFromType(Type t, params object[] args)
        {
            // t must not be null, since IsValueType is read before the try block. Value types
            // return null without any creation attempt.
            if (t.IsValueType) return null;
            try
            {
                // Activator picks the constructor that matches args. A missing constructor, or an
                // exception thrown by it, is logged and becomes null.
                return Activator.CreateInstance(t, args);
            }
            catch (Exception e)
            {
                SysLog.WriteLog("类型创建失败", e.Message);
                return null;
            }

        }
        #endregion
        #region 在线代码编译
        internal static Assembly LoadAssembly(string name)
        {
            try
            {
                // Every load failure is swallowed and becomes null, without a log entry.
                return Assembly.Load(name);
            }
            catch 
            {
                return null;
            }
        }
        /// <summary>
        /// 通过代码生成程序集
        /// </summary>
        /// <param name="code"></param>
        /// <param name="language"></param>
        /// <param name="assemblyFiles"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static Assembly GetAssemblyFromCode(string code, string language, string[] assemblyFiles, out CompilerErrorCollection errors)
        {
            // CreateProvider takes a language name such as "CSharp". An unknown name throws here,
            // since this method has no catch.
            CodeDomProvider cmlr = CodeDomProvider.CreateProvider(language);       // 建立编译器实例
            CompilerParameters cp = new CompilerParameters();			// 定义编译参数
            if (assemblyFiles != null)
            {
                foreach (string tmp in assemblyFiles)
                {
                    // Each entry is added as an assembly reference for the compiler, typically a
                    // file name such as a DLL.
                    cp.ReferencedAssemblies.Add(tmp);
                }
            }
            // 生成类库
            cp.GenerateExecutable = false;							// 不生成可执行文件
            cp.TreatWarningsAsErrors = false; 						// 编译器检测到警告时不视为错误
            // The output is a library kept in memory, so no executable is produced and warnings
            // alone never block the result.
            cp.GenerateInMemory = true; 							 // 是否在内存中生成输出
            CompilerResults cr = cmlr.CompileAssemblyFromSource(cp, new string[] { code });
            cmlr.Dispose();
            // errors is always assigned, including warnings. The method returns null only when the
            // collection holds an actual error.
            errors = cr.Errors;
            if (errors.HasErrors) return null;
            return cr.CompiledAssembly;

        }
        /// <summary>
        /// 在程序集里返回指定的完整类名(命名空间+类型)对象 
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static Type GetTypeFromAssembly(Assembly assembly, string fullName)
        {
            try
            {
                // fullName must include the namespace. A type that is not found gives null without
                // an exception, and exceptions that are thrown are logged and turned into null.
                return assembly.GetType(fullName);
            }
            catch (Exception e)
            {
                SysLog.WriteLog("类型错误", e.Message);
                return null;
            }
        }


        #endregion

        /// <summary>
        /// 获取类型里的定义的工具箱图片
        /// </summary>
        /// <param name="t">类型</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Image GetImageFormType(Type t, int width, int height)
        {
            // The blank width x height bitmap is returned only when the attribute lookup yields
            // null. Otherwise it is disposed and replaced by the type's toolbox image, whose size
            // does not depend on width or height.
            Image img = new Bitmap(width, height);
            AttributeCollection at = TypeDescriptor.GetAttributes(t, true);
            //如果不为空,则获取工具箱定义的图片类型
            if (at != null)
            {
                // The attribute collection is indexed by attribute type, and the result is cast to
                // ToolboxBitmapAttribute so its GetImage can load the image for t.
                ToolboxBitmapAttribute toolbox = (ToolboxBitmapAttribute)at[typeof(ToolboxBitmapAttribute)];
                img.Dispose();
                img = toolbox.GetImage(t);
            }
            return img;
        }
    }
}
