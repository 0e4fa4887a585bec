/*
 * Extension methods on IModule that allow access only when the module is both licensed and
 * permitted, and mark its resized icon with a corner image for whichever check fails.
 */
using System.Drawing;
using GalnoBex.Drawing;
using GalnoBex.Forms;

namespace GalnoBex.License;

public static class ModuleExtextion
{
    public static bool HasAccess(this IModule module)
    {
        if (!module.IsLicensed) return false;
        return module.HasPermission;
    }

    public static Image GetIcon(this IModule module, Image originalIcon, Image licenseCornerImage, Image permissionCornerImage, IconSize size)
    {
        Image resizedImage = SnapIn.ResizeImage(originalIcon, size);
        Image image = resizedImage;

        // The licence is checked first, so an unlicensed module shows only the licence corner; a
        // module that passes both checks returns the plain resized image.
        if (!module.IsLicensed)
        {
            image = resizedImage.AddCornerIcon(licenseCornerImage, Corner.BottomRight);
        }
        else if (!module.HasPermission)
        {
            image = resizedImage.AddCornerIcon(permissionCornerImage, Corner.BottomRight);
        }

        return image;
    }
}
