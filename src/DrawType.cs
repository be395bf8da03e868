/*
 * Defines the shared enumerations for hands, scopes, grid kinds, drawing tools and the grids'
 * interaction states. DrawType values are what the toolbar records as its selected tool.
 */
namespace ExperiScope
{
    public enum Hand { Dominant, NonDominant };
    public enum Scope { Command, Task };
    public enum DrawType { SingleHanded, TwoHanded, Texting, Hatching, Aligning, Crossing, Pointing, Marking, Gesture, Mental, Homing, TimeOut }
    public enum GRID_TYPE { TWO_HANDED, ONE_HANDED }
    public enum State
    {
        DrawingNormalLine,
        DrawingSelection,
        DrawingTwoHandedLine,
        DrawingHatch,
        Idle,
        MovingSelectedItems,
        MovingIcon,
        ChangingText,
        MovingOverVerticalLine,
        MovingOverWidthChange,
        MovingOverHeightChange
    }
}
