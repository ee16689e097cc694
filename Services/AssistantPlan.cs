using System.Text.Json;

namespace DynamicIsland.Services;

/// <summary>Действие, которое ИИ попросил выполнить голосом. Data — сырой JSON (свой для каждого типа).</summary>
public sealed record AssistantAction(string Type, JsonElement Data);

/// <summary>Ответ ассистента + распознанная им команда на действие с компьютером.</summary>
public sealed record AssistantPlan(string Reply, AssistantEmotion? Emotion, bool NeedScreen, List<AssistantAction> Actions, bool FromAi);
