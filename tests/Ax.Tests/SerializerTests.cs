/*
 * These tests call static Ax.Tools.Serializer helpers in groups: layout arithmetic, bitmap
 * conversion and path tracing, binary serialization, creating objects from a Type, and compiling
 * C# source at run time. Several cases check that bad input gives null or an error collection
 * rather than an exception.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Ax.Tools;
using Xunit;

namespace Ax.Tests
{
    public class SerializerTests
    {
        [Fact]
        public void LayoutMaths()
        {
            var org = new Rectangle(10, 20, 100, 50);
            Assert.Equal(new Point(40, 50), Serializer.GetImagePoint(ContentAlignment.BottomCenter, new Size(40, 20), org, new Point(10, 0)));
            // TopRight puts the right edge of the image on the right edge of the rectangle:
            // 10+100-40=70, with the top at 20.
            Assert.Equal(new Point(70, 20), Serializer.GetImagePoint(ContentAlignment.TopRight, new Size(40, 20), org, Point.Empty));
            // Centering 20x20 in (10,10,80,60): 10+(80-20)/2=40 and 10+(60-20)/2=30.
            Assert.Equal(new PointF(40, 30), Serializer.CenterLoaction(new RectangleF(0, 0, 20, 20), new RectangleF(10, 10, 80, 60)));
            // 放大：等比放大到指定尺寸内；缩小：按较大的缩小比例
            Assert.Equal(new SizeF(200, 100), Serializer.AdjustSize(200, 200, 40, 20));
            // Enlarging 40x20 into 200x200 uses the smaller ratio 5, giving 200x100. Shrinking
            // 400x200 into 100x100 divides by the larger ratio 4, giving 100x50.
            Assert.Equal(new SizeF(100, 50), Serializer.AdjustSize(100, 100, 400, 200));
            // MiddleRight gives Far horizontal alignment, and trimming is EllipsisWord.
            StringFormat sf = Serializer.GetStringFormat(ContentAlignment.MiddleRight, false);
            Assert.Equal(StringAlignment.Far, sf.Alignment);
            Assert.Equal(StringTrimming.EllipsisWord, sf.Trimming);
        }

        [Fact]
        public void ImageHelpers()
        {
            // A 16x8 black bitmap with a white 4x4 square at (4,2).
            var bmp = new Bitmap(16, 8);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.White, 4, 2, 4, 4);
            }
            // ColorMatr gets a copy. A pixel inside the square must come out with equal channels
            // above 240, meaning it stays near white.
            var gray = (Bitmap)Serializer.ColorMatr(new Bitmap(bmp));
            Color c = gray.GetPixel(5, 3);
            Assert.True(c.R == c.G && c.G == c.B && c.R > 240);

            // The 1-bit indexed result keeps white as white and black as black.
            var mono = (Bitmap)Serializer.BitmapTo1Bpp(bmp);
            Assert.Equal(PixelFormat.Format1bppIndexed, mono.PixelFormat);
            Assert.Equal(Color.White.ToArgb(), mono.GetPixel(5, 3).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), mono.GetPixel(0, 0).ToArgb());

            // The traced path covers only the white square, shifted by the (100,0) offset:
            // (4,2,4,4) becomes (104,2,4,4).
            RectangleF bounds = Serializer.GetBitmapGraphicsPath(bmp, new PointF(100, 0)).GetBounds();
            Assert.Equal(new RectangleF(104, 2, 4, 4), bounds);

            Image rotated = Serializer.Rotate(new Bitmap(bmp), 90);
            // Rotating by 90 returns an image of the same 16x8 size.
            Assert.Equal(bmp.Size, rotated.Size);
            // A 50x30 rounded path with radius 5 has rounded bounds ending at 49 and 29.
            Assert.Equal(Rectangle.FromLTRB(0, 0, 49, 29), Rectangle.Round(Serializer.GetRoundedRectanglePath(new Rectangle(0, 0, 50, 30), 5).GetBounds()));
        }

        [Fact]
        public void SerializeRoundTripAndFailure()
        {
            var list = new List<string> { "a", "b" };
            var back = (List<string>)Serializer.Deserialize(Serializer.Serialize(list));
            Assert.Equal(list, back);
            // 只返回写入的字节，不带缓冲区的空余部分
            var written = new MemoryStream();
            new BinaryFormatter().Serialize(written, list);
            // SerializeObject returns exactly the bytes BinaryFormatter writes for the list.
            Assert.Equal(written.ToArray(), Serializer.SerializeObject(list));
            // Bytes that are not a serialized object give null, and so does serializing null.
            Assert.Null(Serializer.Deserialize(new byte[] { 1, 2, 3 }));
            Assert.Null(Serializer.Serialize(null));
        }

        [Fact]
        public void CreateObjectFromType()
        {
            // For char[] with argument 3, the result is three '\0' characters, shown here as x.
            Assert.Equal("xxx", new string((char[])Serializer.GetObjectFromType(typeof(char[]), 3)).Replace('\0', 'x'));
            Assert.Equal("abc", Serializer.GetObjectFromType(typeof(string), new[] { 'a', 'b', 'c' }));
            // A type with no arguments given yields null here.
            Assert.Null(Serializer.GetObjectFromType(typeof(int)));
            // A constructor that rejects its argument yields null.
            Assert.Null(Serializer.GetObjectFromType(typeof(Uri), "not a uri"));
        }

        [Fact]
        public void CompileCode()
        {
            // The language name is "CSharp". Compiler errors come back through the out parameter.
            Assembly asm = Serializer.GetAssemblyFromCode("namespace N { public class C { public int Get() { return 42; } } }", "CSharp", null, out CompilerErrorCollection errors);
            Assert.False(errors.HasErrors);
            // The type is found by its full name, created with no arguments, and Get is invoked by
            // reflection, returning a boxed 42.
            Type t = Serializer.GetTypeFromAssembly(asm, "N.C");
            object o = Serializer.GetObjectFromType(t);
            Assert.Equal(42, t.GetMethod("Get").Invoke(o, null));

            // Invalid source gives a null assembly and an errors collection that has errors.
            Assert.Null(Serializer.GetAssemblyFromCode("class {", "CSharp", null, out errors));
            Assert.True(errors.HasErrors);
        }
    }
}
