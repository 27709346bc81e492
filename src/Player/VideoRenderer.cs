/*
 * Lists three renderer choices: native, OpenGL and software.
 */
namespace NorviLia.Player;

public enum VideoRenderer
{
    Native,
    OpenGl,
    Software,
}
