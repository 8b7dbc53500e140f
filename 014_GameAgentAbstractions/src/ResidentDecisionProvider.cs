using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;
