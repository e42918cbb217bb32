using System.Text.Json; namespace Babe.Models; public sealed record PageMessage(string Type, JsonElement Payload, string Token);
