namespace LargeFileEditor.Core;

public class WrapEngine
{
}
