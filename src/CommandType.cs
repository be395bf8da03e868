/*
 * Lists the kinds of command, from marking and pointing through to a time-out.
 */
namespace ExperiScope
{
    public enum CommandType { Marking, Pointing, Gesture, Mental, Visual, Homing, Crossing, TimeOut }
}
