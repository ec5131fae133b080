// Client code queues its work through the engine's handler (core-thread actions with a low-priority
// flag, actions via the UI thread); nCrunch.Common holds an older, smaller handler of the same name.
global using QueuedActionHandler = nCrunch.Core.Threading.QueuedActionHandler;
