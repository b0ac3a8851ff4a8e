/* Stand-in for the one native function of Canon's EDSDK that CanonCliBridge imports itself
 * (EdsSupplement.EdsGetEvent, from EDSDK.dll). Built to libEDSDK.so beside the exe when the
 * bridge is not built on Windows; on Windows Canon's own EDSDK.dll answers instead.
 * The managed stand-in (EDSDK.cs) delivers its events at once, so there is nothing to pump. */
unsigned int EdsGetEvent(void)
{
    return 0; /* EDS_ERR_OK */
}
