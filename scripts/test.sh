#!/usr/bin/env bash
# The one test command: builds the solution and runs every test from a clean checkout.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet test Verdict.RuleEngine.Connectors.slnx
