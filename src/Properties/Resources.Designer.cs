using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace GarteNix.Properties;

[DebuggerNonUserCode]
[CompilerGenerated]
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
internal class Resources {
  private static ResourceManager resourceMan;
  private static CultureInfo resourceCulture;

  internal Resources()
  {
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static ResourceManager ResourceManager
  {
    get
    {
      if (Resources.resourceMan == null)
        Resources.resourceMan = new ResourceManager("GarteNix.Properties.Resources", typeof (Resources).Assembly);
      return Resources.resourceMan;
    }
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static CultureInfo Culture
  {
    get => Resources.resourceCulture;
    set => Resources.resourceCulture = value;
  }

  internal static Bitmap Box_Orange_1 => (Bitmap) Resources.ResourceManager.GetObject(nameof (Box_Orange_1), Resources.resourceCulture);

  internal static Bitmap Box_Orange_2 => (Bitmap) Resources.ResourceManager.GetObject(nameof (Box_Orange_2), Resources.resourceCulture);

  internal static Bitmap Box_Orange_3 => (Bitmap) Resources.ResourceManager.GetObject(nameof (Box_Orange_3), Resources.resourceCulture);

  internal static Bitmap Box_Purple => (Bitmap) Resources.ResourceManager.GetObject(nameof (Box_Purple), Resources.resourceCulture);

  internal static Bitmap Box_Purple_Two => (Bitmap) Resources.ResourceManager.GetObject(nameof (Box_Purple_Two), Resources.resourceCulture);

  internal static byte[] Comfortaa_Font => (byte[]) Resources.ResourceManager.GetObject(nameof (Comfortaa_Font), Resources.resourceCulture);

  internal static Bitmap Dashboard_Button_White => (Bitmap) Resources.ResourceManager.GetObject(nameof (Dashboard_Button_White), Resources.resourceCulture);

  internal static Bitmap Dashboard_Button_White_Pressed => (Bitmap) Resources.ResourceManager.GetObject(nameof (Dashboard_Button_White_Pressed), Resources.resourceCulture);

  internal static Bitmap ExitBratalix => (Bitmap) Resources.ResourceManager.GetObject(nameof (ExitBratalix), Resources.resourceCulture);

  internal static Bitmap Pie_Chart => (Bitmap) Resources.ResourceManager.GetObject(nameof (Pie_Chart), Resources.resourceCulture);

  internal static byte[] Quicksand_Font => (byte[]) Resources.ResourceManager.GetObject(nameof (Quicksand_Font), Resources.resourceCulture);

  internal static Bitmap Bratalix_Logo => (Bitmap) Resources.ResourceManager.GetObject(nameof (Bratalix_Logo), Resources.resourceCulture);

  internal static Bitmap BratalixAdd => (Bitmap) Resources.ResourceManager.GetObject(nameof (BratalixAdd), Resources.resourceCulture);

  internal static Bitmap BratalixCopy => (Bitmap) Resources.ResourceManager.GetObject(nameof (BratalixCopy), Resources.resourceCulture);

  internal static Bitmap BratalixDelete => (Bitmap) Resources.ResourceManager.GetObject(nameof (BratalixDelete), Resources.resourceCulture);

  internal static Bitmap BratalixGoTo => (Bitmap) Resources.ResourceManager.GetObject(nameof (BratalixGoTo), Resources.resourceCulture);
}
