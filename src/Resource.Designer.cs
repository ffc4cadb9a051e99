namespace Ixroto.Mobi.Android
{
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
