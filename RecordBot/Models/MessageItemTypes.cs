/*
 * Integer codes for MessageItem.Type: text, image, voice, file and video.
 */
namespace RecordBot.Models;

public static class MessageItemTypes
{
    public const int Text = 1;
    public const int Image = 2;
    public const int Voice = 3;
    public const int File = 4;
    public const int Video = 5;
}
