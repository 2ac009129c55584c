/*
 * Lists the stage's three playback states: idle, playing and paused.
 */
namespace Headliner.Core.Playback;

public enum StageState { Idle, Playing, Paused }
