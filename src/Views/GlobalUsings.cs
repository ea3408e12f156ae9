global using ServiceLib.Enums;
