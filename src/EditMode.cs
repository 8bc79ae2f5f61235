/// <summary>
/// Lists the editing modes: view only, add, remove or draw.
/// </summary>
public enum EditMode{
    VIEW = 0,
    ADD = 1,
    REMOVE = 2,
    DRAW = 3,
}
