namespace LargeFileViewer.Utils;

public class ScriptEngine
{
}
