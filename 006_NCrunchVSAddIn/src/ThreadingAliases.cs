// The add-in queues its work through the engine's handler, as the Client does; nCrunch.Common holds
// an older, smaller handler of the same name (the licence client's).
global using QueuedActionHandler = nCrunch.Core.Threading.QueuedActionHandler;
