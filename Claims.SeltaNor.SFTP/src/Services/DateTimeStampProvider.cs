/*
 * Supplies the local-time stamp, such as 20240101120000, that is appended to upload file names.
 */
namespace Claims.SeltaNor.SFTP.Services;

internal class DateTimeStampProvider
{
    public virtual string GetDateTimeStamp() => DateTime.Now.ToString("yyyyMMddHHmmss");
}
