/*
 * A named object that a plugin returns for injection into a webview.
 */
namespace ElbeVo.Interfaces.Models;

public class InjectDto
{
    public string Name { get; set; }
    public object Data { get; set; }
}
