/*
 * Routes named application use cases to handler delegates through one shared coordinator instance.
 * A caller passes an id or a request built from it. The coordinator rejects blank ids, records the
 * id as the last requested one, then runs the handler registered under that exact id. When no
 * handler is registered it still reports success. RegisterUseCaseHandler adds or replaces
 * handlers, and CreateSnapshot copies the last requested id into a small value that can be stored
 * and read back later.
 */
using System;
using System.Collections.Generic;
using NovelGame.DebugSystem;

namespace NovelGame.ApplicationSystem
{
    /// <summary>
    /// 仕事の呼び起こし要求を表す値。
    /// </summary>
    public readonly struct ApplicationUseCaseRequest
    {
        public ApplicationUseCaseRequest(string useCaseId)
        {
            // A null id becomes an empty string, so a constructed request never carries null; a
            // default(ApplicationUseCaseRequest) still holds null, which TryRunUseCase treats as
            // blank.
            UseCaseId = useCaseId ?? string.Empty;
        }

        public string UseCaseId { get; }

        public string GetSummary()
        {
            return $"useCaseId={UseCaseId}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    /// <summary>
    /// 最後に要求された仕事番号を保存するための値。
    /// </summary>
    public readonly struct ApplicationUseCaseSnapshot
    {
        public ApplicationUseCaseSnapshot(string lastRequestedUseCaseId)
        {
            LastRequestedUseCaseId = lastRequestedUseCaseId ?? string.Empty;
        }

        public string LastRequestedUseCaseId { get; }

        public string GetSummary()
        {
            return $"lastUseCaseId={LastRequestedUseCaseId}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    /// <summary>
    /// アプリの実行過程から仕事を呼び起こすための集合部屋。
    /// 未登録の仕事も、画面が止まらないように受領として扱います。
    /// </summary>
    public sealed class ApplicationUseCaseCoordinator
    {
        /// <summary>
        /// Keys compare ordinally, so "Save" and "save" are separate entries, and no lock guards
        /// the dictionary.
        /// </summary>
        private readonly Dictionary<string, Func<ApplicationUseCaseRequest, bool>> _handlers =
            new Dictionary<string, Func<ApplicationUseCaseRequest, bool>>(StringComparer.Ordinal);
        private string _lastRequestedUseCaseId = string.Empty;

        private static readonly ApplicationUseCaseCoordinator _instance = new ApplicationUseCaseCoordinator();
        public static ApplicationUseCaseCoordinator Instance => _instance;

        public string LastRequestedUseCaseId => _lastRequestedUseCaseId;

        /// <summary>
        /// 仕事番号から呼び起こし要求を作り、該当する仕事に渡します。
        /// </summary>
        public bool TryRunUseCase(string useCaseId)
        {
            return TryRunUseCase(new ApplicationUseCaseRequest(useCaseId));
        }

        /// <summary>
        /// 呼び起こし要求を読み、実行結果を返します。
        /// 未登録の仕事でも、画面の進行を止めないために受領として扱います。
        /// </summary>
        public bool TryRunUseCase(ApplicationUseCaseRequest request)
        {
            // IsNullOrWhiteSpace also rejects a default request whose UseCaseId is null, and a
            // rejected id leaves LastRequestedUseCaseId unchanged.
            if (string.IsNullOrWhiteSpace(request.UseCaseId))
            {
                ModernDebugTrace.Warning("Application", "use case was rejected because UseCaseId is empty.");
                return false;
            }

            // The id is recorded before the handler runs, so it is kept even when the handler
            // returns false or throws.
            _lastRequestedUseCaseId = request.UseCaseId;
            ModernDebugTrace.Log("Application", $"use case requested. id={request.UseCaseId}");

            if (_handlers.TryGetValue(request.UseCaseId, out Func<ApplicationUseCaseRequest, bool> handler))
            {
                bool handled = handler(request);
                ModernDebugTrace.Log("Application", $"use case handler executed. id={request.UseCaseId}, handled={handled}");
                return handled;
            }

            ModernDebugTrace.Log("Application", $"use case accepted without handler. id={request.UseCaseId}");
            // An id with no handler still returns true, so the result alone cannot show whether
            // any work ran; HasUseCaseHandler answers that question.
            return true;
        }

        /// <summary>
        /// 指定番号の仕事を登録し、以後の呼び起こしに使います。
        /// </summary>
        public bool RegisterUseCaseHandler(string useCaseId, Func<ApplicationUseCaseRequest, bool> handler)
        {
            if (string.IsNullOrWhiteSpace(useCaseId) || handler == null)
            {
                ModernDebugTrace.Warning("Application", $"use case handler registration was rejected. id={useCaseId}, handler={handler != null}");
                return false;
            }

            // Indexer assignment replaces any handler already registered under the same id rather
            // than rejecting the duplicate.
            _handlers[useCaseId] = handler;
            ModernDebugTrace.Log("Application", $"use case handler registered. id={useCaseId}");
            return true;
        }

        /// <summary>
        /// 指定番号に担当者が登録済みかを返します。
        /// </summary>
        public bool HasUseCaseHandler(string useCaseId)
        {
            return !string.IsNullOrWhiteSpace(useCaseId) && _handlers.ContainsKey(useCaseId);
        }

        /// <summary>
        /// 最後に開かれた仕事番号を値にして返します。
        /// </summary>
        public ApplicationUseCaseSnapshot CreateSnapshot()
        {
            return new ApplicationUseCaseSnapshot(_lastRequestedUseCaseId);
        }
    }
}
