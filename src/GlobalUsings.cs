// The agent's files name IDComponent's AppResource and Utility namespaces by their short names.
global using AppResource = IDComponent.AppResource;
global using Utility = IDComponent.Utility;
