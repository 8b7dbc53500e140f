using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;
