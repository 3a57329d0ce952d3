#!/usr/bin/env bash
# The one test command: makes sure PostgreSQL runs, then builds the solution and runs every test
# from a clean checkout. The DB tests read their connection string from VERDICT_TEST_POSTGRES.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ -z "${VERDICT_TEST_POSTGRES:-}" ]; then
    if ! command -v pg_ctlcluster >/dev/null || [ -z "$(pg_lsclusters -h)" ]; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
    fi
    read -r version cluster port _ _ data _ < <(pg_lsclusters -h | head -n 1)
    if ! pg_isready -q -p "$port"; then
        # A server killed with the machine leaves its lock files behind; once their pid belongs to
        # another process, pg_ctl takes the server for running and the server refuses to start.
        for lock in "$data/postmaster.pid" "/var/run/postgresql/.s.PGSQL.$port.lock"; do
            if [ -f "$lock" ] && [[ "$(readlink "/proc/$(head -n 1 "$lock")/exe")" != */bin/postgres ]]; then
                rm -f "$lock"
            fi
        done
        pg_ctlcluster "$version" "$cluster" start
    fi
    # The tests log in over TCP, which takes a password.
    runuser -u postgres -- psql -q -p "$port" -c "ALTER ROLE postgres PASSWORD 'verdict'"
    export VERDICT_TEST_POSTGRES="Host=127.0.0.1;Port=$port;Username=postgres;Password=verdict;Database=postgres"
fi

dotnet test Verdict.RuleEngine.Connectors.slnx
