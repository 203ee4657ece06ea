/*
 * Toast states with the bit-style values 0, 1, 2, 4 and 8.
 */
namespace ValdeRel.Models.SystemToast
{
    public enum ToastStatus
    {
        unknow = 0,
        toasted = 1,
        noShow = 2,
        finished = 4,
        error = 8,
    }
}
